/*
 * Lets a user who signed in online on this PC sign in again without the network. Remember keeps,
 * per site and e-mail, a salted PBKDF2 hash of the password (never the password) with the name,
 * role, permissions and the time, protected by the ISecretProtector, in the local store's
 * app_state. TryOpen gives an offline Session (no access token) only for the same site and e-mail,
 * the right password, and an entry less than 7 days old; otherwise null.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NorvaNor.Infrastructure;
using NorvaNor.Infrastructure.Crypto;
using NorvaNor.Infrastructure.Local;

namespace NorvaNor.Desktop.Services;

public sealed class OfflineCredentials
{
    /// <summary>Connexion hors ligne possible pendant 7 jours après la dernière connexion en ligne.</summary>
    private static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    private const int Iterations = 100_000;

    private sealed record Entry(string Salt, string Hash, string DisplayName, string Role, List<string> Permissions, DateTimeOffset SavedUtc);

    private readonly LocalStore _store;
    private readonly ISecretProtector _protector;

    public OfflineCredentials(LocalStore store, ISecretProtector protector)
    {
        _store = store;
        _protector = protector;
    }

    public void Remember(string siteId, string email, string password, string displayName, string role, IEnumerable<string> permissions)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var entry = new Entry(Convert.ToBase64String(salt), Convert.ToBase64String(Hash(password, salt)),
            displayName, role, permissions.ToList(), DateTimeOffset.UtcNow);
        _store.SetState(Key(siteId, email), _protector.Protect(JsonSerializer.Serialize(entry, Json.Options)));
    }

    public Session? TryOpen(string siteId, string email, string password)
    {
        if (_store.GetState(Key(siteId, email)) is not { } raw) return null;
        Entry? entry;
        // An entry that the protector cannot open (another Windows user) or that does not parse is
        // treated as absent.
        try { entry = JsonSerializer.Deserialize<Entry>(_protector.Unprotect(raw), Json.Options); }
        catch (Exception e) when (e is CryptographicException or FormatException or JsonException) { return null; }
        if (entry is null || DateTimeOffset.UtcNow - entry.SavedUtc > MaxAge) return null;
        if (!CryptographicOperations.FixedTimeEquals(Hash(password, Convert.FromBase64String(entry.Salt)), Convert.FromBase64String(entry.Hash)))
            return null;
        return new Session(siteId, email.Trim(), entry.DisplayName, entry.Role, entry.Permissions.ToHashSet(), null, null);
    }

    /// <summary>
    /// The e-mail is compared without case or surrounding spaces.
    /// </summary>
    private static string Key(string siteId, string email) => $"offline_login:{siteId}:{email.Trim().ToLowerInvariant()}";

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
}
