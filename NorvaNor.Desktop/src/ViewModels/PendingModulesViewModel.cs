/*
 * Holds a hard-coded list of legacy modules that are not yet migrated. Each entry pairs a module
 * with the old screens it covers and the business question blocking its migration. Nothing adds or
 * removes entries at run time, so any change means editing the initializer below.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorvaNor.Desktop.ViewModels;

/// <summary>
/// Modules dont la porte ouvre mais qui ne sont pas encore migrés, chacun avec
/// le point métier à trancher avant la migration. Liste fixe.
/// </summary>
public sealed class PendingModulesViewModel : ObservableObject
{
    /// <summary>
    /// The collection expression builds the list once per view model instance, and entries keep
    /// this order on screen. LegacyScreens is a single comma-separated display string, not a list.
    /// </summary>
    public IReadOnlyList<PendingModule> Items { get; } =
    [
        new("Ventes comptoir", "B.Livraison Vente, Facture Vente, Bon de sortie",
            "Règles de TVA, timbre, numérotation ; et la vente doit-elle diminuer le stock du site web ?"),
        new("Clients et mouvements", "Client, Fiche client, Extrait, Mouvements clients",
            "Calcul et signe du solde à confirmer."),
        new("Devis", "Devis Client (général et showrooms)",
            "Numérotation par showroom (préfixe IN…), validité et conversion en BL à confirmer."),
        new("Livraisons showroom", "Bon de Livraison Show Room",
            "Moment de la sortie de stock et lien devis → BL à confirmer."),
        new("Achats", "Fournisseur, Commande, BL Achat, Facture Achat, Bon d'entrée",
            "Chaîne commande → réception → facture et effets sur le stock à confirmer."),
        new("Caisse", "Caisse, Fond de caisse, Récap mensuel, Etat des charges",
            "Solde d'ouverture, clôture journalière et rapprochement à confirmer."),
        new("Réclamations", "Réclamations Show Room",
            "Champs et statuts à confirmer."),
        new("Crédits, ouvriers, vernisseurs", "Crédit Ouvrier/Vernisseur, Réglements, Extraits",
            "Sens métier (avance, dette, retenue) à expliquer par le propriétaire."),
        new("Loyers", "Description, Paiement, Situation, Mise à jour des loyers",
            "Effet de « Mise à jour des loyers » à confirmer."),
    ];
}

/// <summary>
/// Blocker holds the open business decision, written as a question or as a point to confirm.
/// </summary>
public sealed record PendingModule(string Name, string LegacyScreens, string Blocker);
