/*
 * Holds the shared expense types and payment methods, and filters them down to the active entries
 * offered at the till. ActiveTypes also narrows the types to one scope.
 */
namespace NorvaNor.Domain.Cash;

/// Les deux référentiels partagés 'cash.*' (types de dépense, moyens de paiement)
/// — repli Empty

public sealed record ExpenseCatalogs(IReadOnlyList<ExpenseType> Types, IReadOnlyList<PaymentMethod> PaymentMethods)
{
    /// <summary>
    /// Both lists are empty, so every filter on this shared instance yields nothing.
    /// </summary>
    public static readonly ExpenseCatalogs Empty =
        new(Array.Empty<ExpenseType>(), Array.Empty<PaymentMethod>());

    /// Types actifs d'un périmètre, pour la saisie de la caisse

    public IEnumerable<ExpenseType> ActiveTypes(ExpenseScope scope) =>
        Types.Where(t => t.Active && t.Scope == scope);

    /// <summary>
    /// Deferred, so it is re-filtered on each enumeration and keeps the list order.
    /// </summary>
    public IEnumerable<PaymentMethod> ActiveMethods => PaymentMethods.Where(m => m.Active);
}
