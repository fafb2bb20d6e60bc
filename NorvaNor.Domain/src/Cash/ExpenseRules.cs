/*
 * Validates expense drafts in two layers. Validate checks the required text fields, the amount's
 * sign and its precision without any lookup. ValidateAgainst reruns those checks and adds checks
 * on the role's allowed scopes, the active type and the active payment method. Both collect every
 * failure instead of stopping at the first, so one field can appear twice. Consequences turns a
 * draft into three French lines, with the amount formatted to three decimals.
 */
namespace NorvaNor.Domain.Cash;

public sealed record ValidationError(string Field, string Message);

/// <summary>
/// Expense rules. <b>Structural</b> checks don't depend on the catalogues; <see cref="ValidateAgainst"/> does.
/// </summary>
public static class ExpenseRules
{
    /// <summary>Decimal places allowed in an amount (TND, to the millime).</summary>
    public const int CurrencyDecimals = 3;

    /// <summary>Everything structural, in a fixed order (no sort needed), e.g.
    /// <c>[("Label","Libellé obligatoire."),("Amount","Le montant doit être supérieur à 0.")]</c>.</summary>
    public static IReadOnlyList<ValidationError> Validate(ExpenseDraft e)
    {
        var errors = new List<ValidationError>();
        if (string.IsNullOrWhiteSpace(e.SiteId)) errors.Add(new("SiteId", "Site obligatoire."));
        if (string.IsNullOrWhiteSpace(e.ExpenseType)) errors.Add(new("ExpenseType", "Type de dépense obligatoire."));
        if (string.IsNullOrWhiteSpace(e.PaymentMethod)) errors.Add(new("PaymentMethod", "Mode de paiement obligatoire."));
        if (string.IsNullOrWhiteSpace(e.Label)) errors.Add(new("Label", "Libellé obligatoire."));
        // Zero fails here and passes the precision check below, so it yields exactly one Amount
        // error.
        if (e.Amount <= 0) errors.Add(new("Amount", "Le montant doit être supérieur à 0."));
        // Decimal equality ignores trailing zeros, so 12.5 rounds to 12.500 and passes. 12.3456
        // rounds to 12.346 and fails, and -0.0001 fails both Amount checks.
        if (decimal.Round(e.Amount, CurrencyDecimals) != e.Amount) errors.Add(new("Amount", $"Le montant a plus de {CurrencyDecimals} décimales."));
        return errors;
    }

    /// <summary>Structural + scope + known type + known method. Messages: <c>Ce rôle ne peut pas saisir ce type de dépense.</c> /
    /// <c>Type de dépense inconnu ou désactivé.</c> / <c>Mode de paiement inconnu ou désactivé.</c></summary>
    public static IReadOnlyList<ValidationError> ValidateAgainst(ExpenseDraft e, ExpenseCatalogs catalogs, string role)
    {
        // The structural errors come first, in their fixed order, and the catalogue errors are
        // appended after them.
        var errors = new List<ValidationError>(Validate(e));
        // This is independent of the type check below, so a disallowed scope with an unknown type
        // gives both a Scope and an ExpenseType error.
        if (!ExpenseScopes.For(role).Contains(e.Scope)) errors.Add(new("Scope", "Ce rôle ne peut pas saisir ce type de dépense."));
        // The name must match exactly, including case, and only among the types active for the
        // draft's own scope. A name that is active under another scope still fails.
        if (!catalogs.ActiveTypes(e.Scope).Any(t => t.Name == e.ExpenseType)) errors.Add(new("ExpenseType", "Type de dépense inconnu ou désactivé."));
        // Payment methods are not tied to a scope; any active method with the exact same name is
        // accepted.
        if (!catalogs.ActiveMethods.Any(m => m.Name == e.PaymentMethod)) errors.Add(new("PaymentMethod", "Mode de paiement inconnu ou désactivé."));
        return errors;
    }

    /// <summary>Exactly 3, in this order: the kind + amount + type, then cash or not, then "validated later by the server".</summary>
    public static IReadOnlyList<string> Consequences(ExpenseDraft e) =>
        new List<string>
        {
            $"Une dépense {ExpenseScopes.Label(e.Scope).ToLowerInvariant()} de {e.Amount:N3} TND sera enregistrée ({e.ExpenseType}).",
            e.AffectsCash ? "Un mouvement de sortie sera ajouté à la caisse du site." : "La caisse ne sera pas modifiée.",
            "L'opération sera envoyée au serveur; elle reste « en attente » tant que le serveur ne l'a pas confirmée.",
        };
}
