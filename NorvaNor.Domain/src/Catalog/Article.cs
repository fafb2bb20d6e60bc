/*
 * Holds one catalogue item as an immutable record: a product, or one of its variants when a
 * variant label is set. It carries identifiers, prices, stock, activity and deletion flags, and
 * builds a display name from the designation and variant label.
 */
namespace NorvaNor.Domain.Catalog;

/// <summary>
/// A sellable item: a product or one of its variants.
/// </summary>
public sealed record Article
{
    public required string Id { get; init; }
    public required string ProductId { get; init; }
    public string? VariantId { get; init; }
    public required string Reference { get; init; }
    public required string Designation { get; init; }
    public string? VariantLabel { get; init; }
    public string? Category { get; init; }
    public decimal Price { get; init; }
    public decimal? RegularPrice { get; init; }
    public int Stock { get; init; }
    public bool TrackStock { get; init; } = true;
    public bool Active { get; init; } = true;
    public long Version { get; init; }
    public DateTimeOffset UpdatedUtc { get; init; }
    public bool Deleted { get; init; }

    /// <summary>
    /// With no variant label the name is the designation alone. For example, designation "Tee" and
    /// label "XL" give "Tee — XL".
    /// </summary>
    public string FullName => VariantLabel is null ? Designation : $"{Designation} — {VariantLabel}";
}
