/*
 * Decides which screen fills Current. A configuration message appears when services are missing,
 * and the licence screen when a configured check finds the licence expired or the clock rolled
 * back. Otherwise the user goes from the site chooser to login to the shell. Each screen gets
 * callbacks into these methods, so navigation returns through here.
 */
using NorvaNor.Desktop.Config;
using NorvaNor.Desktop.Services;
using NorvaNor.Domain.Licensing;
using NorvaNor.Domain.Sites;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorvaNor.Desktop.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly AppServices? _services;

    [ObservableProperty] private ObservableObject? _current;

    public MainViewModel(AppServices? services, string? configError)
    {
        _services = services;
        if (services is null)
        {
            Current = new MessageViewModel("Configuration requise", configError ?? "Configuration manquante.", null);
            return;
        }
        // This is computed before ShowStart because the site chooser is built with StartupNotice.
        // It is evaluated once and reused every time the start screen is shown again.
        StartupNotice = UpdatesViewModel.VerifyPendingUpdate(services);
        ShowStart();
    }

    public string? StartupNotice { get; }

    public void ShowStart()
    {
        // The null-forgiving operator holds because the constructor calls this only after checking
        // that services is non-null.
        var s = _services!;
        // L'écran de licence ne bloque le démarrage QUE si la vérification
        // de licence est configurée ET que la licence est expirée ou
        // que l'horloge du PC a été reculée. Sinon le client démarre normalement.
        if (s.LicenseCheckConfigured
            && s.LicenseStatus is LicenseStatus.Expired or LicenseStatus.ClockRollback)
        {
            Current = new LicenseViewModel(s, ShowStart, standalone: true);
            return;
        }
        Current = new SiteChooserViewModel(s, site => ShowLogin(site), StartupNotice);
    }

    public void ShowLogin(Site site, string? email = null) =>
        Current = new LoginViewModel(_services!, site, session => ShowShell(site, session), ShowStart, email);

    private void ShowShell(Site site, Session session)
    {
        _services!.Session = session;
        Current = new ShellViewModel(_services, site, session,
            switchSite: () => { _services.Session = null; ShowStart(); },
            reconnect: () => { _services.Session = null; ShowLogin(site, session.Username); });
    }
}

public sealed class MessageViewModel(string title, string message, string? detail) : ObservableObject
{
    public string Title { get; } = title;
    public string Message { get; } = message;
    public string? Detail { get; } = detail;
    public string ConfigPath { get; } = AppConfig.ConfigPath;
}
