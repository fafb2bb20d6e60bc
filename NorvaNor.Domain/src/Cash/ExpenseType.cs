namespace NorvaNor.Domain.Cash;

/// <summary>An admin-managed spending category, limited to one scope.</summary>
public sealed record ExpenseType(string Id, ExpenseScope Scope, string Name, bool Active);
