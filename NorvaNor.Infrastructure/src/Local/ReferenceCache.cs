/*
 * Stores lists of sites and expense catalogues as JSON state entries in the LocalStore, each
 * wrapped with the UTC time it was saved. Reads return a fallback, with no timestamp, when the
 * entry is missing, deserializes to null or is not valid JSON.
 */
using System.Text.Json;
using NorvaNor.Domain.Cash;
using NorvaNor.Domain.Sites;

namespace NorvaNor.Infrastructure.Local;

/// <summary>
/// Read-model snapshots of values that only the admin website owns (sites, catalogues).
/// </summary>
public sealed class ReferenceCache(LocalStore store)
{
    public void SaveSites(IReadOnlyList<Site> sites) => Save("ref:sites", sites);

    /// <summary>
    /// Returns the save time together with the list. Saved is null when the fallback empty array
    /// was used.
    /// </summary>
    public (IReadOnlyList<Site> Sites, DateTimeOffset? Saved) Sites() =>
        Load("ref:sites", Array.Empty<Site>());

    public void SaveExpenseCatalogs(ExpenseCatalogs c) => Save("ref:expense_catalogs", c);

    /// <summary>
    /// The save time is dropped, and ExpenseCatalogs.Empty is returned when nothing usable is
    /// stored.
    /// </summary>
    public ExpenseCatalogs ExpenseCatalogs() => Load("ref:expense_catalogs", Domain.Cash.ExpenseCatalogs.Empty).Value;

    private void Save<T>(string key, T value) =>
        store.SetState(key, JsonSerializer.Serialize(new Stamped<T>(value, DateTimeOffset.UtcNow), Json.Options));

    private (T Value, DateTimeOffset? Saved) Load<T>(string key, T fallback)
    {
        var raw = store.GetState(key);
        if (raw is null) return (fallback, null);
        try
        {
            var s = JsonSerializer.Deserialize<Stamped<T>>(raw, Json.Options);
            return s is null ? (fallback, null) : (s.Value, s.SavedUtc);
        }
        catch (JsonException) { return (fallback, null); }
    }

    private sealed record Stamped<T>(T Value, DateTimeOffset SavedUtc);
}
