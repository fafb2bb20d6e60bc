/*
 * Backs the licence screen: Status turns the service's licence state into a message, and the
 * detail properties read the installed licence. Activate saves a pasted key, then reads the
 * resulting status to either run the activation callback or show a refusal.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvaNor.Desktop.Services;
using NorvaNor.Domain.Licensing;

namespace NorvaNor.Desktop.ViewModels;

public sealed partial class LicenseViewModel : ObservableObject
{
    private AppServices _s;
    private Action _onActivated;
    [ObservableProperty] private string _token;
    [ObservableProperty] private string? _message;

    public LicenseViewModel(AppServices s, Action onActivated, bool standalone)
    {
        _s = s;
        _onActivated = onActivated;
        Standalone = standalone;
        _token = "";
    }

    public bool Standalone { get; }

    public string Status
    {
        get
        {
            // Checked first so an unconfigured check reports development mode whatever the status
            // holds.
            if (_s.LicenseCheckConfigured == false)
                return "Vérification de licence non configurée (mode développement).";
            // Any status not listed, including no licence, falls through to the no-licence
            // message.
            return _s.LicenseStatus switch
            {
                LicenseStatus.Valid => "Licence valide.",
                LicenseStatus.Grace => "Licence expirée : période de grâce en cours.",
                LicenseStatus.Expired =>
                    "Licence expirée : les nouvelles saisies sont bloquées. Synchronisation et consultation restent possibles.",
                LicenseStatus.ClockRollback => "Date du PC incohérente. Corrigez la date et l'heure puis relancez.",
                LicenseStatus.Invalid => "La licence installée est invalide.",
                _ => "Aucune licence installée.",
            };
        }
    }

    public string? Organization => _s.License?.Organization;
    public string? Expires => _s.License?.ExpiresUtc.LocalDateTime.ToString("dd/MM/yyyy");
    public string? Sites => _s.License is null ? null : string.Join(", ", _s.License.SiteIds);

    [RelayCommand]
    private void Activate()
    {
        if (string.IsNullOrWhiteSpace(Token)) { Message = "Collez la clé de licence fournie."; return; }
        // Only access and I/O failures are caught and reported as a rights problem; other
        // exceptions propagate.
        try { _s.SaveLicense(Token); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException)
        {
            Message = "Impossible d'enregistrer la licence (droits insuffisants). Lancez l'activation en administrateur.";
            return;
        }
        var status = _s.LicenseStatus;
        // Grace period counts as success, so an expired licence still in grace activates.
        if (status is LicenseStatus.Valid or LicenseStatus.Grace)
        {
            Message = null;
            _onActivated();
        }
        else
        {
            Message = "Clé refusée : signature invalide ou licence expirée.";
        }
        // Status is computed on each read, so the change is raised by hand for the binding to
        // re-read it.
        OnPropertyChanged(nameof(Status));
    }
}
