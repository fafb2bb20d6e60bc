using NorvaNor.Domain.Security;

namespace NorvaNor.Desktop.Services;

/// <summary>
/// Session de l'utilisateur connecté.
/// Une session "hors-ligne" (AccessToken == null) ne sert qu'à utiliser l'app déjà déverrouillée
/// sans le réseau.
/// </summary>
public sealed record Session(
    string SiteId,
    string Username,
    string DisplayName,
    string Role,
    HashSet<string> Permissions,
    string? AccessToken,
    DateTimeOffset? ExpiresUtc)
{
    /// <summary>Vrai si la session n'a pas de jeton serveur (session hors-ligne).</summary>
    public bool IsOffline => AccessToken == null;

    /// <summary>Vrai si l'utilisateur possède une autorisation fine. Le serveur reste l'autorité :
    /// cette vérification côté client sert uniquement à l'affichage.</summary>
    public bool Can(Permission p) => Permissions.Contains(p.ToString());
}
