/*
 * Drives the main window once a site is chosen, and the site picker shown before it.
 * ShellViewModel builds a navigation list filtered by the session's permissions; each entry
 * creates its page only when selected, and the previous page is disposed on every switch. A
 * 60-second dispatcher timer runs a sync for the current site, then refreshes the pending count,
 * the last sync text and the visible page. The switch-site and reconnect callbacks run only after
 * Dispose has stopped the timer. SiteChooserViewModel shows cards from the locally stored site
 * list at once, then reloads the list from the server.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvaNor.Desktop.Services;
using NorvaNor.Domain.Security;
using NorvaNor.Domain.Sites;
using NorvaNor.Domain.Sync;
using System.Windows.Threading;

namespace NorvaNor.Desktop.ViewModels;

/// <summary>
/// Coquille de l'application : navigation par module et synchronisation périodique.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject, IDisposable
{
    private readonly AppServices _s;
    private readonly Action _switchSite;
    private readonly Action _reconnect;
    /// <summary>
    /// Runs on the UI dispatcher, so tick handlers update bound properties on the UI thread; only
    /// Dispose stops it.
    /// </summary>
    private readonly DispatcherTimer _timer;

    public ObservableCollection<NavItem> Nav { get; } = new();
    [ObservableProperty] private NavItem _selectedNav = null!;
    [ObservableProperty] private ObservableObject? _page;
    [ObservableProperty] private int _pending;
    [ObservableProperty] private string _lastSync = "—";
    [ObservableProperty] private bool _syncing;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StatusText), nameof(IsOnline), nameof(CanReconnect))]
    private ConnectionState _state;
    [ObservableProperty] private string? _syncError;

    public ShellViewModel(AppServices s, Site site, Session session, Action switchSite, Action reconnect)
    {
        _s = s;
        Site = site;
        Session = session;
        _switchSite = switchSite;
        _reconnect = reconnect;

        // Entries hold factories rather than pages, so a page view model is built anew each time
        // its entry is selected.
        if (session.Can(Permission.CatalogRead))
        {
            Nav.Add(new("Articles", Icons.Tag, () => new ArticlesViewModel(s, site)));
        }

        if (session.Can(Permission.ExpensesCreate))
        {
            // Receives Refresh so an expense queued here updates the pending count right away
            // instead of at the next tick.
            Nav.Add(new("Dépenses", Icons.Money, () => new ExpensesViewModel(s, site, session, Refresh)));
        }

        // La file est lisible même hors ligne.
        Nav.Add(new("Synchronisation", Icons.Sync, () => new SyncQueueViewModel(s, () => _ = SyncNowAsync())));

        if (session.Can(Permission.AdminSettings))
        {
            Nav.Add(new("Paramètres", Icons.Settings, () => new SettingsViewModel(s)));
        }

        Nav.Add(new("Modules à confirmer", Icons.Checklist, () => new PendingModulesViewModel()));
        Nav.Add(new("Mises à jour", Icons.Download, () => new UpdatesViewModel(s)));
        Nav.Add(new("Licence", Icons.Key, () => new LicenseViewModel(s, () => { }, standalone: false)));

        // An offline session stays in OfflineSession, because SyncNowAsync is the only other place
        // State changes and it returns early when Session.IsOffline.
        State = session.IsOffline ? ConnectionState.OfflineSession : ConnectionState.Online;
        // Assigning SelectedNav triggers OnSelectedNavChanged, which creates the first page; Nav
        // always has entries because several are added unconditionally.
        SelectedNav = Nav[0];
        Refresh();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _timer.Tick += async (_, _) => await SyncNowAsync();
        _timer.Start();
        // Fire-and-forget first sync, since the timer's first tick comes only after 60 seconds.
        if (!session.IsOffline) _ = SyncNowAsync();
    }

    public Site Site { get; }
    public Session Session { get; }
    public string UserLine => $"{Session.DisplayName} · {RoleLabel(Session.Role)}";
    public bool IsOnline => State == ConnectionState.Online;
    public bool CanReconnect => State is ConnectionState.OfflineSession or ConnectionState.SessionExpired;
    public string StatusText => State switch
    {
        ConnectionState.Online => "En ligne",
        ConnectionState.Offline => "Hors ligne : les saisies restent sur ce poste",
        ConnectionState.OfflineSession => "Session hors ligne : reconnectez-vous pour envoyer",
        _ => "Session expirée : reconnectez-vous",
    };

    public void Refresh()
    {
        // Counts this site's operations in any state other than Confirmed.
        Pending = _s.Outbox.All().Count(o => o.SiteId == Site.Id && o.State != SyncState.Confirmed);
        var success = _s.Catalog.LastSuccess(Site.Id);
        LastSync = success is null ? "jamais" : success.Value.LocalDateTime.ToString("dd/MM HH:mm");
    }

    [RelayCommand]
    private async Task SyncNowAsync()
    {
        // The Syncing flag keeps a timer tick from starting a second run while one is still
        // awaited; after SessionExpired no sync runs until Reconnect builds a new shell.
        if (Session.IsOffline || State == ConnectionState.SessionExpired || Syncing) return;
        Syncing = true;
        try
        {
            var report = await _s.Sync.RunOnceAsync(Site.Id);
            // Les catalogues suivent la même cadence que la file locale.
            if (report.Online && report.Error is null) await _s.RefreshExpenseCatalogsAsync();
            // Example: Online true with an error starting "Session expirée" gives SessionExpired
            // and keeps the message in SyncError; Online false gives Offline and clears SyncError.
            State = !report.Online ? ConnectionState.Offline
                : report.Error?.StartsWith("Session expirée") == true ? ConnectionState.SessionExpired
                : ConnectionState.Online;
            SyncError = report.Online ? report.Error : null;
        }
        finally
        {
            // Runs even if RunOnceAsync throws, so Syncing is reset and the counts are refreshed
            // before the exception propagates.
            Syncing = false;
            Refresh();
            (Page as IRefreshable)?.Refresh();
        }
    }

    /// <summary>
    /// Disposing first stops the timer so no tick syncs the old site after the callback switches
    /// away.
    /// </summary>
    [RelayCommand] private void SwitchSite() { Dispose(); _switchSite(); }
    [RelayCommand] private void Reconnect() { Dispose(); _reconnect(); }

    public void Dispose()
    {
        _timer.Stop();
        (Page as IDisposable)?.Dispose();
    }

    /// <summary>
    /// The old page is disposed before it is replaced; a null selection leaves Page null.
    /// </summary>
    partial void OnSelectedNavChanged(NavItem? value)
    {
        (Page as IDisposable)?.Dispose();
        Page = value?.Create();
    }

    /// <summary>
    /// Unknown role codes are shown as they are.
    /// </summary>
    public static string RoleLabel(string role) => role switch
    {
        "comptoir" => "Comptoir",
        "service_client" => "Service client",
        "innovation" => "Innovation",
        "admin" => "Administrateur",
        _ => role,
    };
}

/// <summary>Carte d'un site au démarrage : site, dernière synchronisation, opérations en attente.</summary>
public sealed record SiteCard(Site Site, string LastSync, int Pending)
{
    public string PendingText => Pending == 0
        ? "Aucune opération en attente"
        : $"{Pending} opération(s) en attente d'envoi";
}

public sealed partial class SiteChooserViewModel : ObservableObject
{
    private readonly AppServices _s;
    private readonly Action<Site> _onSelected;

    public ObservableCollection<SiteCard> Sites { get; } = new();
    [ObservableProperty] private bool _loading = true;
    [ObservableProperty] private string? _sourceText;

    public SiteChooserViewModel(AppServices s, Action<Site> onSelected, string? notice)
    {
        _s = s;
        _onSelected = onSelected;
        Version = "Version " + s.InstalledVersion;
        Notice = notice;
        // When the licence check is not configured, that message replaces any status.
        LicenseText = !s.LicenseCheckConfigured
            ? "Licence : vérification non configurée"
            : s.LicenseStatus switch
            {
                Domain.Licensing.LicenseStatus.Valid => $"Licence valide jusqu'au {s.License.ExpiresUtc.LocalDateTime:dd/MM/yyyy}",
                Domain.Licensing.LicenseStatus.Grace => "Licence expirée : période de grâce en cours. Contactez le fournisseur.",
                Domain.Licensing.LicenseStatus.Expired => "Licence expirée : consultation, synchronisation et export uniquement.",
                Domain.Licensing.LicenseStatus.ClockRollback => "L'horloge du PC semble avoir été reculée. Corrigez la date et l'heure.",
                _ => "Licence absente",
            };
        // The stored list fills the cards immediately; RefreshAsync then replaces them with
        // whatever LoadSitesAsync returns.
        Fill(s.References.Sites().Sites);
        _ = RefreshAsync();
    }

    public string Version { get; }
    public string LicenseText { get; }
    public string? Notice { get; }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        Loading = true;
        var (sites, fresh, lastOnline) = await _s.LoadSitesAsync();
        Fill(sites);
        // fresh true clears the message; otherwise an empty list gives the unreachable text, and a
        // non-empty one shows when the stored list was saved.
        SourceText = fresh ? null
            : sites.Count == 0
                ? "Serveur injoignable et aucune liste de sites enregistrée sur ce poste. Vérifiez la connexion internet."
                : $"Serveur injoignable : liste des sites enregistrée le {lastOnline?.LocalDateTime:dd/MM/yyyy HH:mm}.";
        Loading = false;
    }

    private void Fill(IReadOnlyList<Site> sites)
    {
        // Counts are grouped once per fill; a site with nothing queued gets 0 through
        // GetValueOrDefault.
        var queued = _s.Outbox.All()
            .Where(o => o.State != SyncState.Confirmed)
            .GroupBy(o => o.SiteId).ToDictionary(g => g.Key, g => g.Count());
        Sites.Clear();
        // Disabled sites get no card.
        foreach (var site in sites.Where(x => x.Enabled))
        {
            var last = _s.Catalog.LastSuccess(site.Id);
            Sites.Add(new SiteCard(site,
                last is null ? "Jamais synchronisé sur ce poste" : $"Dernière synchro : {last.Value.LocalDateTime:dd/MM/yyyy HH:mm}",
                queued.GetValueOrDefault(site.Id)));
        }
    }

    /// <summary>
    /// Passes the card's site to the callback supplied by the caller.
    /// </summary>
    [RelayCommand]
    private void Select(SiteCard card) => _onSelected(card.Site);
}
