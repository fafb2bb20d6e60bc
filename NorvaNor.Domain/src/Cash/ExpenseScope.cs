/*
 * Maps a till role to the expense scopes it may use, and gives each scope its display label.
 */
namespace NorvaNor.Domain.Cash;

/// Un périmètre de dépense — cash.expense_types.scope

public enum ExpenseScope { Atelier, ShowRoom }

/// Les périmètres de dépense d'un rôle de caisse boutique

public static class ExpenseScopes
{
    /// <summary>
    /// Matching is exact and case-sensitive, so "Admin" or null falls to the empty list and gets no
    /// scope.
    /// </summary>
    public static IReadOnlyList<ExpenseScope> For(string role) => role switch
    {
        "comptoir"       => [ExpenseScope.Atelier],
        "service_client" => [ExpenseScope.ShowRoom],
        "innovation"     => [ExpenseScope.ShowRoom],
        "admin"          => [ExpenseScope.Atelier, ExpenseScope.ShowRoom],
        _                => []
    };

    /// <summary>
    /// Any value that is not Atelier, including a cast number, reads "Show room".
    /// </summary>
    public static string Label(ExpenseScope s) => s == ExpenseScope.Atelier ? "Atelier" : "Show room";
}
