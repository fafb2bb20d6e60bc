/*
 * Carries what a user enters for an expense before validation. ExpenseRules checks it alone and
 * against the active catalogues, and builds its French consequence lines from it.
 */
namespace NorvaNor.Domain.Cash;

/// <summary>A spending before the server has stamped it.</summary>
public sealed record ExpenseDraft
{
    public required string SiteId { get; init; }
    /// <summary>
    /// Not required, so it keeps the enum's default value when unset; ValidateAgainst checks it
    /// against the role.
    /// </summary>
    public ExpenseScope Scope { get; init; }
    public required DateTimeOffset Date { get; init; }
    public required string ExpenseType { get; init; }
    public required string PaymentMethod { get; init; }
    public required decimal Amount { get; init; }
    public required string Label { get; init; }
    public string? Beneficiary { get; init; }
    public string? Bank { get; init; }
    public string? ChequeNumber { get; init; }
    public DateOnly? ChequeDueDate { get; init; }
    public required bool AffectsCash { get; init; }
}
