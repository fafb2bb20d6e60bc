/*
 * Stand-in for the NorvaNor server, so that the desktop can be run and tried here: an in-memory
 * minimal API that answers every call of shared/api.md from seed.json. It signs users in with
 * expiring tokens, serves the sites and the expense catalogues and saves changes to them, pages
 * each site's catalogue by version, re-validates pushed expenses with the domain's ExpenseRules
 * (answering a repeated operation id as the first time), and publishes a release manifest signed
 * with its own key. Nothing is kept on disk; a restart starts again from the seed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorvaNor.Domain.Cash;
using NorvaNor.Domain.Catalog;
using NorvaNor.Domain.Security;
using NorvaNor.Domain.Sites;
using NorvaNor.Domain.Sync;
using NorvaNor.Domain.Updates;
using NorvaNor.Infrastructure;
using NorvaNor.Infrastructure.Crypto;
using NorvaNor.Infrastructure.Local;
using NorvaNor.Infrastructure.Sync;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
var app = builder.Build();

var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), Json.Options)!;
var gate = new object();
var types = seed.ExpenseTypes.ToList();
var methods = seed.PaymentMethods.ToList();
var tokens = new Dictionary<string, (SeedUser User, DateTimeOffset ExpiresUtc)>();
var pushed = new Dictionary<Guid, PushResult>();
long serverVersion = 0;

IResult Refuse(int status, string code, string message) => Results.Json(new Problem(code, message), Json.Options, statusCode: status);

// The token's user, or null for a missing, unknown or expired token.
SeedUser? UserOf(HttpRequest req)
{
    var header = req.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ")) return null;
    lock (gate)
        return tokens.TryGetValue(header["Bearer ".Length..], out var t) && t.ExpiresUtc > DateTimeOffset.UtcNow ? t.User : null;
}

IResult Expired() => Refuse(401, "unauthorized", "Session expirée : reconnectez-vous.");

app.MapPost("api/v1/auth/login", (LoginRequest body) =>
{
    var user = seed.Users.FirstOrDefault(u => string.Equals(u.Email, body.Email?.Trim(), StringComparison.OrdinalIgnoreCase));
    if (user is null || user.Password != body.Password)
        return Refuse(401, "bad_credentials", "E-mail ou mot de passe incorrect.");
    if (!user.Sites.Contains(body.SiteId) || !seed.Sites.Any(s => s.Id == body.SiteId && s.Enabled))
        return Refuse(401, "site_forbidden", "Ce compte n'a pas accès à ce site.");
    var token = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
    var expires = DateTimeOffset.UtcNow.AddHours(8);
    lock (gate) tokens[token] = (user, expires);
    return Results.Json(new
    {
        username = user.Email,
        displayName = user.DisplayName,
        role = user.Role,
        permissions = Roles.PermissionsOf(user.Role).Select(p => p.ToString()),
        accessToken = token,
        expiresUtc = expires,
    }, Json.Options);
});

app.MapGet("api/v1/sites", () => Results.Json(seed.Sites, Json.Options));

app.MapGet("api/v1/settings/expense-catalogs", (HttpRequest req) =>
{
    if (UserOf(req) is null) return Expired();
    lock (gate) return Results.Json(new { types = types.ToList(), paymentMethods = methods.ToList() }, Json.Options);
});

// A save needs AdminSettings and a name; the name is unique in its scope (types) or overall
// (methods); without an id a new entry is made.
IResult SaveType(HttpRequest req, string? id, ReferenceClient.ExpenseTypeInput input)
{
    if (UserOf(req) is not { } user) return Expired();
    if (!Roles.Has(user.Role, Permission.AdminSettings)) return Refuse(403, "forbidden", "Votre rôle ne permet pas de modifier les paramètres.");
    if (string.IsNullOrWhiteSpace(input.Name)) return Refuse(400, "name_required", "Le nom du type est obligatoire.");
    lock (gate)
    {
        if (id is not null && types.All(t => t.Id != id)) return Refuse(404, "not_found", "Type de dépense introuvable.");
        if (types.Any(t => t.Id != id && t.Scope == input.Scope && string.Equals(t.Name, input.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
            return Refuse(409, "duplicate", "Ce type existe déjà pour ce périmètre.");
        var saved = new ExpenseType(id ?? "t-" + Guid.NewGuid().ToString("N")[..8], input.Scope, input.Name.Trim(), input.Active);
        var at = types.FindIndex(t => t.Id == saved.Id);
        if (at >= 0) types[at] = saved; else types.Add(saved);
        return Results.Json(saved, Json.Options);
    }
}

IResult SaveMethod(HttpRequest req, string? id, ReferenceClient.PaymentMethodInput input)
{
    if (UserOf(req) is not { } user) return Expired();
    if (!Roles.Has(user.Role, Permission.AdminSettings)) return Refuse(403, "forbidden", "Votre rôle ne permet pas de modifier les paramètres.");
    if (string.IsNullOrWhiteSpace(input.Name)) return Refuse(400, "name_required", "Le nom du mode de paiement est obligatoire.");
    lock (gate)
    {
        if (id is not null && methods.All(m => m.Id != id)) return Refuse(404, "not_found", "Mode de paiement introuvable.");
        if (methods.Any(m => m.Id != id && string.Equals(m.Name, input.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
            return Refuse(409, "duplicate", "Ce mode de paiement existe déjà.");
        var saved = new PaymentMethod(id ?? "p-" + Guid.NewGuid().ToString("N")[..8], input.Name.Trim(), input.Active, input.AsksBankDetails);
        var at = methods.FindIndex(m => m.Id == saved.Id);
        if (at >= 0) methods[at] = saved; else methods.Add(saved);
        return Results.Json(saved, Json.Options);
    }
}

app.MapPost("api/v1/settings/expense-types", (HttpRequest req, ReferenceClient.ExpenseTypeInput input) => SaveType(req, null, input));
app.MapPost("api/v1/settings/expense-types/{id}", (HttpRequest req, string id, ReferenceClient.ExpenseTypeInput input) => SaveType(req, id, input));
app.MapPost("api/v1/settings/payment-methods", (HttpRequest req, ReferenceClient.PaymentMethodInput input) => SaveMethod(req, null, input));
app.MapPost("api/v1/settings/payment-methods/{id}", (HttpRequest req, string id, ReferenceClient.PaymentMethodInput input) => SaveMethod(req, id, input));

app.MapGet("api/v1/sites/{siteId}/catalog/changes", (HttpRequest req, string siteId, long cursor, int limit) =>
{
    if (UserOf(req) is null) return Expired();
    var newer = seed.Catalog.GetValueOrDefault(siteId, []).Where(a => a.Version > cursor).OrderBy(a => a.Version).ToList();
    var page = newer.Take(Math.Max(limit, 1)).ToList();
    return Results.Json(new CatalogPage(page, page.Count > 0 ? page[^1].Version : cursor, newer.Count > page.Count), Json.Options);
});

app.MapPost("api/v1/sync/push", (HttpRequest req, List<PushItem> batch) =>
{
    if (UserOf(req) is not { } user) return Expired();
    lock (gate)
    {
        var catalogs = new ExpenseCatalogs(types.ToList(), methods.ToList());
        var results = new List<PushResult>();
        foreach (var item in batch)
        {
            // The operation id is the idempotency key: a repeat gets the first answer again.
            if (!pushed.TryGetValue(item.OperationId, out var result))
            {
                result = Verdict(item, user, catalogs);
                pushed[item.OperationId] = result;
            }
            results.Add(result);
        }
        return Results.Json(results, Json.Options);
    }
});

PushResult Verdict(PushItem item, SeedUser user, ExpenseCatalogs catalogs)
{
    PushResult Rejected(string message) => new(item.OperationId, SyncState.Rejected, message, null);
    if (!user.Sites.Contains(item.SiteId)) return Rejected("Site non autorisé pour cet utilisateur.");
    if (item.Kind != ExpenseStore.Kind) return Rejected($"Opération inconnue : {item.Kind}.");
    ExpenseDraft? draft;
    try { draft = JsonSerializer.Deserialize<ExpenseDraft>(item.PayloadJson, Json.Options); }
    catch (JsonException) { draft = null; }
    if (draft is null || draft.SiteId != item.SiteId) return Rejected("Contenu de l'opération illisible.");
    var errors = ExpenseRules.ValidateAgainst(draft, catalogs, user.Role);
    return errors.Count > 0
        ? Rejected(string.Join(" ", errors.Select(e => e.Message)))
        : new PushResult(item.OperationId, SyncState.Confirmed, null, ++serverVersion);
}

string PackagePath(string file) => Path.Combine(AppContext.BaseDirectory, "packages", file);

app.MapGet("api/v1/updates/{channel}/manifest", (string channel) =>
{
    if (seed.Releases.FirstOrDefault(r => r.Channel == channel) is not { } r)
        return Results.Text("null", "application/json");
    using var package = File.OpenRead(PackagePath(r.PackageFile));
    var manifest = new UpdateManifest
    {
        Version = r.Version, MinimumSupportedVersion = r.MinimumSupportedVersion, Paused = r.Paused, Required = r.Required,
        RequiredDeadlineUtc = r.RequiredDeadlineUtc, PackageUrl = "api/v1/updates/packages/" + Uri.EscapeDataString(r.PackageFile),
        PackageSize = package.Length, PackageSha256 = Signatures.Sha256Hex(package),
    };
    var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, Json.Options);
    return Results.Json(new SignedManifest(Convert.ToBase64String(bytes),
        Convert.ToBase64String(Signatures.Sign(bytes, seed.ManifestPrivateKey))), Json.Options);
});

app.MapGet("api/v1/updates/packages/{file}", (string file) =>
    seed.Releases.Any(r => r.PackageFile == file)
        ? Results.File(PackagePath(file), "application/octet-stream", file)
        : Results.NotFound());

app.Run();

sealed record LoginRequest(string SiteId, string? Email, string? Password);

sealed record Problem(string Code, string Message);

sealed record SeedUser(string Email, string Password, string DisplayName, string Role, List<string> Sites);

sealed record SeedRelease(string Channel, string Version, string MinimumSupportedVersion, bool Paused, bool Required,
    DateTimeOffset? RequiredDeadlineUtc, string PackageFile);

sealed record Seed(string ManifestPrivateKey, List<Site> Sites, List<SeedUser> Users, List<ExpenseType> ExpenseTypes,
    List<PaymentMethod> PaymentMethods, Dictionary<string, List<Article>> Catalog, List<SeedRelease> Releases);
