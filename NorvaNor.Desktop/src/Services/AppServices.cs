/*
 * Builds and holds the application's shared services around one local SQLite store and one
 * HttpClient, and evaluates the licence. The constructor migrates the store before it creates the
 * caches and the outbox that use it. It also wires the API clients to read the session's access
 * token lazily. RefreshLicense runs at construction and again after SaveLicense. LoadSitesAsync
 * and RefreshExpenseCatalogsAsync fill the reference cache from the server when it answers.
 */
using System.IO;
using NorvaNor.Desktop.Config;
using NorvaNor.Domain.Licensing;
using NorvaNor.Domain.Sites;
using NorvaNor.Infrastructure.Crypto;
using NorvaNor.Infrastructure.Local;
using NorvaNor.Infrastructure.Sync;
using NorvaNor.Infrastructure.Updates;

namespace NorvaNor.Desktop.Services;

public sealed class AppServices
{
    public AppConfig Config { get; }
    public LocalStore Store { get; }
    public Outbox Outbox { get; }
    public CatalogCache Catalog { get; }
    public ExpenseStore Expenses { get; }
    public ReferenceCache References { get; }
    public ReferenceClient ReferenceApi { get; }
    public AuthClient Auth { get; }
    public OfflineCredentials OfflineCredentials { get; }
    public SyncEngine Sync { get; }
    public UpdateService Updates { get; }
    public string InstalledVersion { get; }
    public Session? Session { get; set; }
    /// <summary>
    /// Preuve de droit d'usage. Non configurée (aucune clé) : aucun blocage.
    /// </summary>
    public LicenseStatus LicenseStatus { get; private set; }
    public LicenseClaims? License { get; private set; }

    public AppServices(AppConfig config)
    {
        Config = config;
        InstalledVersion = typeof(AppServices).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        Store = new LocalStore(Path.Combine(AppConfig.UserDataDir, "local.db"));
        // Migration runs before any of the store wrappers below is created.
        Store.Migrate();
        Outbox = new Outbox(Store);
        Catalog = new CatalogCache(Store);
        Expenses = new ExpenseStore(Store);
        References = new ReferenceCache(Store);
        // The trailing slash makes relative request paths append to the configured base path
        // instead of replacing its last segment. One client with a 20-second timeout is shared by
        // every API.
        var http = new HttpClient { BaseAddress = new Uri(config.ApiBaseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(20) };
        Auth = new AuthClient(http);
        // The token is read through a delegate on every call, so a Session assigned after
        // construction is picked up.
        ReferenceApi = new ReferenceClient(http, () => Session?.AccessToken);
        OfflineCredentials = new OfflineCredentials(Store, new DpapiSecretProtector());
        Sync = new SyncEngine(new HttpSyncApi(http, () => Session?.AccessToken), Outbox, Catalog, TimeProvider.System);
        // A missing manifest key is passed on as an empty string.
        Updates = new UpdateService(http, config.ManifestPublicKey ?? "",
            Path.Combine(AppConfig.UserDataDir, "updates", "staging"), InstalledVersion);
        RefreshLicense();
    }

    public bool LicenseCheckConfigured => !string.IsNullOrWhiteSpace(Config.LicensePublicKey);

    public void RefreshLicense()
    {
        // With no public key the status is Missing, yet AllowsNewWork still returns true because
        // the check is not configured.
        if (!LicenseCheckConfigured)
        {
            LicenseStatus = LicenseStatus.Missing;
            License = null;
            return;
        }
        var token = File.Exists(AppConfig.LicensePath) ? File.ReadAllText(AppConfig.LicensePath) : null;
        var verifier = new LicenseVerifier(Config.LicensePublicKey!);
        License = verifier.Verify(token);
        // Checked in this order: no licence file gives Missing, a token that fails verification
        // gives Invalid, and only a verified token reaches the policy.
        if (token is null) { LicenseStatus = LicenseStatus.Missing; return; }
        if (License is null) { LicenseStatus = LicenseStatus.Invalid; return; }
        var now = DateTimeOffset.UtcNow;
        // A stored timestamp that is absent or cannot be parsed counts as never seen.
        var lastSeen = Store.GetState("license_last_seen_utc") is { } raw
            && DateTimeOffset.TryParse(raw, out var parsed) ? parsed : (DateTimeOffset?)null;
        LicenseStatus = LicensePolicy.Evaluate(License, now, lastSeen);
        // The last-seen time only moves forward and is not written when the policy reports
        // ClockRollback; it is stored in round-trip "O" format.
        if (LicenseStatus != LicenseStatus.ClockRollback
            && (lastSeen is null || now > lastSeen.Value))
            Store.SetState("license_last_seen_utc", now.ToString("O"));
    }

    public bool AllowsNewWork => !LicenseCheckConfigured || LicensePolicy.AllowsNewWork(LicenseStatus);

    /// <summary>
    /// Sites autorisés pour la session : lus sur le serveur s'il répond, sinon
    /// depuis le cache local. Le retour indique si la liste a été confirmée
    /// par le serveur.
    /// </summary>
    public async Task<(IReadOnlyList<Site> Sites, bool Verified, DateTimeOffset? LastVerifiedUtc)>
        LoadSitesAsync()
    {
        var live = await ReferenceApi.SitesAsync();
        // A null result means no list came back, so the cached list and its saved time are
        // returned as unverified.
        if (live is not null)
        {
            // A live list overwrites the cache before it is returned.
            References.SaveSites(live);
            return (live, true, DateTimeOffset.UtcNow);
        }
        var (sites, at) = References.Sites();
        return (sites, false, at);
    }

    /// <summary>
    /// Rafraîchit les catalogues de dépense en cache lorsqu'une session est ouverte.
    /// </summary>
    public async Task RefreshExpenseCatalogsAsync()
    {
        // Without an access token no request is made, and the cache keeps its current catalogues.
        if (Session?.AccessToken is null) return;
        var catalogs = await ReferenceApi.ExpenseCatalogsAsync();
        if (catalogs is not null) References.SaveExpenseCatalogs(catalogs);
    }

    /// <summary>Installe un jeton signé. La signature est revérifiée.</summary>
    public void SaveLicense(string token)
    {
        Directory.CreateDirectory(AppConfig.ProgramDataDir);
        // Surrounding whitespace is trimmed before writing, and the status is then recomputed from
        // the file just written.
        File.WriteAllText(AppConfig.LicensePath, token.Trim());
        RefreshLicense();
    }
}
