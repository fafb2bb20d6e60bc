/*
 * Articles: the catalogue cache keeps the newest version of each article, ignores stale or
 * replayed pages, applies tombstones, and serves the article search.
 */
using NorvaNor.Domain.Catalog;
using NorvaNor.Infrastructure.Local;

namespace NorvaNor.Tests;

public class CatalogTests
{
    /// <summary>
    /// A fixed instant lets the test compare UpdatedUtc and the LastSuccess time exactly.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 12, 18, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// ProductId and Reference are derived from the id, so article "b" gets the reference "REF-b",
    /// which the search test looks up.
    /// </summary>
    internal static Article Art(string id, long version, decimal price = 10m, bool active = true, bool deleted = false,
        string designation = "Chaise", string? variant = null) => new()
    {
        Id = id, ProductId = "p-" + id, Reference = "REF-" + id, Designation = designation, VariantLabel = variant,
        Category = "Salon", Price = price, Version = version, Active = active, Deleted = deleted, UpdatedUtc = Now,
    };

    [Fact]
    public void ApplyPage_keeps_the_newest_version_and_moves_the_cursor()
    {
        var cache = new CatalogCache(TestSupport.TempStore());
        // A site that has never received a page has no last-success time.
        Assert.Null(cache.LastSuccess("s1"));

        // Version 7 at 12.50 goes in first. The older page (5) and the replay of version 7 with
        // price 99 must both be ignored, so the price stays at 12.50.
        cache.ApplyPage("s1", [Art("a", 7, price: 12.50m)], 7, Now);
        cache.ApplyPage("s1", [Art("a", 5, price: 99m)], 5, Now);   // late page
        cache.ApplyPage("s1", [Art("a", 7, price: 99m)], 7, Now);   // replayed version

        var a = Assert.Single(cache.Search("s1", null));
        // Decimal equality ignores scale, so 12.5m would also equal 12.50m. Comparing the
        // invariant string instead checks that the stored price keeps its two decimals.
        Assert.Equal("12.50", a.Price.ToString(System.Globalization.CultureInfo.InvariantCulture));
        cache.ApplyPage("s1", [Art("a", 9, price: 15m)], 9, Now);
        Assert.Equal(15m, Assert.Single(cache.Search("s1", null)).Price);
        // The cursor follows the last applied page (9). Site s2 was never touched and reads 0.
        Assert.Equal(9, cache.Cursor("s1"));
        Assert.Equal(Now, cache.LastSuccess("s1"));
        Assert.Equal(0, cache.Cursor("s2"));
    }

    [Fact]
    public void ApplyPage_tombstone_removes_only_an_older_or_equal_row()
    {
        var cache = new CatalogCache(TestSupport.TempStore());
        cache.ApplyPage("s1", [Art("a", 7), Art("b", 3)], 7, Now);

        // The tombstone for a (version 5) is older than the stored 7, so a stays. The tombstone
        // for b (version 8) is newer than its 3, so b goes. The unknown z must not appear.
        cache.ApplyPage("s1", [Art("a", 5, deleted: true), Art("b", 8, deleted: true), Art("z", 8, deleted: true)], 8, Now);

        Assert.Equal("a", Assert.Single(cache.Search("s1", null)).Id);
    }

    [Fact]
    public void Search_matches_text_in_any_field_and_hides_inactive_articles()
    {
        var cache = new CatalogCache(TestSupport.TempStore());
        cache.ApplyPage("s1", [Art("a", 1, designation: "Table", variant: "Noyer"), Art("b", 1, designation: "Chaise"),
            Art("c", 1, designation: "Chaise", variant: "Ancienne", active: false)], 1, Now);
        cache.ApplyPage("s2", [Art("d", 1, designation: "Table")], 1, Now);

        // With no query, s1 gives b (Chaise) before a (Table). The inactive c and s2's article d
        // are left out.
        Assert.Equal(["b", "a"], cache.Search("s1", null).Select(x => x.Id));
        // A padded, lower-case query matches the variant "Noyer". FullName joins designation and
        // variant with a dash.
        Assert.Equal("Table — Noyer", Assert.Single(cache.Search("s1", " noyer ")).FullName);
        Assert.Equal(["b"], cache.Search("s1", "chaise").Select(x => x.Id));
        // With includeInactive, the inactive c is returned after b.
        Assert.Equal(["b", "c"], cache.Search("s1", "chaise", includeInactive: true).Select(x => x.Id));
        Assert.Single(cache.Search("s1", "REF-b"));
    }
}
