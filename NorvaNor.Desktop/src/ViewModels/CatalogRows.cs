/*
 * Wraps expense types and payment methods as display rows and turns their Active and
 * AsksBankDetails flags into French labels; ToggleText names the action opposite to the current
 * state.
 */
using NorvaNor.Domain.Cash;

namespace NorvaNor.Desktop.ViewModels;

public sealed record TypeRow(ExpenseType T)
{
    public string Name => T.Name;
    public string State => T.Active ? "Actif" : "Désactivé";
    public string ToggleText => T.Active ? "Désactiver" : "Réactiver";
}

public sealed record MethodRow(PaymentMethod M)
{
    public string Name => M.Name;
    public string State => M.Active ? "Actif" : "Désactivé";
    public string Bank => M.AsksBankDetails ? "Oui" : "Non";
    public string ToggleText => M.Active ? "Désactiver" : "Réactiver";
}
