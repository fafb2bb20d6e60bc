/*
 * Shows the outbox of pending operations and runs the update workflow for WPF views. SyncRow wraps
 * one SyncOperation and turns its fields into French display strings. SyncQueueViewModel rebuilds
 * its rows from the outbox when created, when the filter changes and after every retry, then calls
 * the injected sync delegate. UpdatesViewModel checks the configured channel, then downloads and
 * verifies the installer. It hands the store and backup directory to PrepareInstall, starts the
 * installer and shuts the app down. VerifyPendingUpdate runs on a later start to report whether
 * the target version is actually running.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvaNor.Desktop.Config;
using NorvaNor.Desktop.Services;
using NorvaNor.Domain.Sync;
using NorvaNor.Domain.Updates;
using NorvaNor.Infrastructure.Updates;

namespace NorvaNor.Desktop.ViewModels;

/// <summary>
/// Every display property is computed from Op on each read; nothing is stored in the row itself.
/// </summary>
public sealed record SyncRow(SyncOperation Op)
{
    public string Created => Op.CreatedUtc.LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss");
    /// <summary>
    /// Only the kind "expense.create" is translated; any other kind is shown as it stands.
    /// </summary>
    public string Kind => Op.Kind == "expense.create" ? "Dépense" : Op.Kind;
    public string State => Op.State switch
    {
        SyncState.Confirmed => "Confirmée",
        SyncState.Rejected => "Refusée par le serveur",
        SyncState.Conflict => "Conflit à résoudre",
        SyncState.Failed => Op.NextAttemptUtc?.Year == 9999
            ? "Échec : vérification manuelle" : "Échec : nouvel essai automatique",
        SyncState.Sending => "Envoi en cours",
        _ => "En attente",
    };
    public string Attempts => Op.Attempts.ToString();
    public string Detail => Op.LastError ?? "";
    /// <summary>
    /// Seules les opérations en conflit ou en échec peuvent être relancées.
    /// </summary>
    public bool CanRetry => Op.State is SyncState.Failed or SyncState.Conflict;
}

public sealed partial class SyncQueueViewModel : ObservableObject, IRefreshable
{
    private readonly AppServices _s;
    private readonly Action _syncNow;

    /// <summary>
    /// Refresh rebuilds this collection wholesale rather than updating rows in place.
    /// </summary>
    public ObservableCollection<SyncRow> Items { get; } = [];
    /// <summary>
    /// Defaults to true, so confirmed operations stay hidden until the user turns the filter off.
    /// </summary>
    [ObservableProperty] private bool _onlyUnconfirmed = true;

    public SyncQueueViewModel(AppServices s, Action syncNow)
    {
        _s = s;
        _syncNow = syncNow;
        // Fills the list at construction so the view has rows before any refresh request arrives.
        Refresh();
    }

    public void Refresh()
    {
        Items.Clear();
        // Reads at most 500 operations from the outbox; with the filter on, Confirmed ones are
        // skipped and every other state is kept.
        foreach (var o in _s.Outbox.All(500).Where(o => !OnlyUnconfirmed || o.State != SyncState.Confirmed))
            Items.Add(new SyncRow(o));
    }

    [RelayCommand]
    private void Retry(SyncRow row)
    {
        // Order matters: the outbox is told to retry first, the list is rebuilt so the row shows
        // the new state, and only then is a sync pass requested.
        _s.Outbox.Retry(row.Op.OperationId);
        Refresh();
        _syncNow();
    }

    [RelayCommand]
    private void SyncNow() => _syncNow();

    /// <summary>
    /// Toolkit-generated hook: flipping the filter reloads the list from the outbox.
    /// </summary>
    partial void OnOnlyUnconfirmedChanged(bool value) => Refresh();
}

public sealed partial class UpdatesViewModel(AppServices s) : ObservableObject
{
    [ObservableProperty] private string _status = "Cliquez sur « Rechercher » pour vérifier les mises à jour.";
    [ObservableProperty] private UpdateManifest? _available;
    [ObservableProperty] private bool _isRequired;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private bool _busy;

    /// <summary>
    /// Version réellement exécutée.
    /// </summary>
    public string Installed => s.InstalledVersion;

    /// <summary>La vérification d'intégrité ne peut réussir sans clé publique.</summary>
    public bool VerificationConfigured => !string.IsNullOrWhiteSpace(s.Config.ManifestPublicKey);

    [RelayCommand]
    private async Task CheckAsync()
    {
        // Without a manifest public key no manifest can pass verification, so the check stops
        // before any network call.
        if (!VerificationConfigured)
        {
            Status = "Clé de vérification des mises à jour non configurée : aucune mise à jour ne peut être acceptée.";
            return;
        }
        Busy = true;
        try
        {
            var result = await s.Updates.CheckAsync(s.Config.UpdateChannel);
            // Unsupported also sets the manifest and the required flag, but its status text
            // falls to the default branch and comes from the result message.
            Available = result.Status is UpdateCheckStatus.Available
                or UpdateCheckStatus.Required
                or UpdateCheckStatus.Unsupported ? result.Manifest : null;
            IsRequired = result.Status is UpdateCheckStatus.Required
                or UpdateCheckStatus.Unsupported;
            Status = result.Status switch
            {
                UpdateCheckStatus.UpToDate => "Vous utilisez la dernière version.",
                UpdateCheckStatus.Available
                    => $"Version {result.Manifest!.Version} disponible (facultative).",
                UpdateCheckStatus.Required
                    => $"Version {result.Manifest!.Version} obligatoire{(result.Manifest.RequiredDeadlineUtc is { } d ? $" avant le {d.LocalDateTime:dd/MM/yyyy}." : ".")}",
                _ => result.Message ?? "",
            };
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task InstallAsync()
    {
        // There is nothing to install unless a prior check stored a manifest.
        if (Available is not { } m) return;
        var pending = s.Outbox.CountUnconfirmed();
        // Cancel is the default button, so pressing Enter or closing the dialog leaves the app
        // running.
        if (System.Windows.MessageBox.Show(
            (pending > 0
                ? $"{pending} opération(s) ne sont pas encore confirmées par le serveur. "
                  + "Elles seront conservées et sauvegardées avant l'installation.\n\n"
                : "")
            + $"Installer la version {m.Version} maintenant ? L'application va se fermer.",
            "Mise à jour", System.Windows.MessageBoxButton.OKCancel,
            System.Windows.MessageBoxImage.Question,
            System.Windows.MessageBoxResult.Cancel) != System.Windows.MessageBoxResult.OK) return;

        Busy = true;
        try
        {
            // Progress arrives as a fraction and is scaled to percent; for example, 0.42 becomes
            // 42.
            var installer = await s.Updates.DownloadAndVerifyAsync(m, new Progress<double>(p => Progress = p * 100));
            var backupDir = Path.Combine(AppConfig.UserDataDir, "backups");
            // Runs only after the download has been verified, so a failed download never reaches
            // this step.
            UpdateService.PrepareInstall(
                s.Store, backupDir, m, s.InstalledVersion);
            // Passes the current process id through /WAITPID, and the Shutdown call right after
            // lets this process exit.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                installer, $"/SILENT /SUPPRESSMSGBOXES /NORESTART /WAITPID={Environment.ProcessId}")
            { UseShellExecute = true });
            System.Windows.Application.Current.Shutdown();
        }
        catch (Exception e) when (e is InvalidDataException or IOException
            or System.Net.Http.HttpRequestException or System.ComponentModel.Win32Exception)
        { Status = "Mise à jour annulée : " + e.Message; }
        finally { Busy = false; }
    }

    /// <summary>
    /// Compare la version exécutée à celle de la mise à jour en attente,
    /// conserve le résultat et retire l'indicateur d'attente.
    /// </summary>
    public static string? VerifyPendingUpdate(AppServices s)
    {
        // Returns null when no update was pending.
        var pending = s.Store.GetState("pending_update");
        if (pending == null) return null;
        using var doc = System.Text.Json.JsonDocument.Parse(pending);
        var to = doc.RootElement.GetProperty("to").GetString() ?? "";
        var backup = doc.RootElement.GetProperty("backup").GetString();
        // The pending record is copied to pending_update_result before the flag row is deleted, so
        // the outcome survives and this check does not repeat on the next start.
        s.Store.SetState("pending_update_result", pending);
        using var conn = s.Store.Open();
        using var c = conn.CreateCommand();
        c.CommandText = "DELETE FROM app_state WHERE key='pending_update'";
        c.ExecuteNonQuery();
        // Success means the running version is at least the target; for example, running 2.1.0
        // against a target of 2.0.5 counts as installed. Otherwise the message reports the backup
        // path.
        return SemVer.Compare(s.InstalledVersion, to) >= 0
            ? $"Mise à jour vers la version {to} installée."
            : $"La mise à jour vers la version {to} n'a pas abouti : la version {s.InstalledVersion} "
              + $"est toujours active. Vos données sont intactes (sauvegarde : {backup}).";
    }
}
