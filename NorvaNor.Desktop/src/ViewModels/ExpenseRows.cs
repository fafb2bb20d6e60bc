/*
 * Turns a locally stored expense into display strings for the expense list, and pairs each expense
 * level with its label for a drop-down.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorvaNor.Desktop.Services;
using NorvaNor.Domain.Cash;
using NorvaNor.Domain.Sites;
using NorvaNor.Domain.Sync;
using NorvaNor.Infrastructure.Local;

namespace NorvaNor.Desktop.ViewModels;

/// <summary>
/// Une ligne de la liste des dépenses, déjà formatée pour l'affichage.
/// </summary>
public sealed record ExpenseRow(LocalExpense E)
{
    /// <summary>
    /// The date is converted to this machine's local time before formatting.
    /// </summary>
    public string Date => E.Draft.Date.LocalDateTime.ToString("dd/MM/yyyy HH:mm");
    public string Scope => ExpenseScopes.Label(E.Draft.Scope);
    public string Type => E.Draft.ExpenseType;
    public string Label => E.Draft.Label;
    /// <summary>
    /// Three decimals with French grouping and a comma, so 1234.5 shows as "1 234,500".
    /// </summary>
    public string Amount => E.Draft.Amount.ToString("N3", CultureInfo.GetCultureInfo("fr-FR"));
    public string Payment => E.Draft.PaymentMethod;
    public string Cash => E.Draft.AffectsCash ? "Oui" : "Non";
    /// <summary>
    /// Any state not listed here, including a new SyncState value, shows as pending.
    /// </summary>
    public string Status => E.State switch
    {
        SyncState.Confirmed => "Confirmée",
        SyncState.Rejected => "Refusée",
        SyncState.Conflict => "Conflit",
        SyncState.Failed => "Échec d'envoi",
        _ => "En attente",
    };
    public string Error => E.Error;
}

/// <summary>
/// Un choix de la liste déroulante des niveaux de dépense, avec son libellé affiché.
/// </summary>
public sealed record ScopeOption(ExpenseScope Scope, string Label);
