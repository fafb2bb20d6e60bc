/*
 * Declares shell-level view-model types: the states shown by the connection indicator, the glyph
 * codes for the menu icons, and an interface for view models that can be reloaded.
 */
namespace NorvaNor.Desktop.ViewModels;

/// <summary>Indicateur de connexion affiché en permanence.</summary>
public enum ConnectionState
{
    Online,

    /// <summary>Réseau absent.</summary>
    Offline,

    /// <summary>Session hors-ligne, sans jeton serveur.</summary>
    OfflineSession,

    SessionExpired,
}

/// <summary>Codes Segoe MDL2 des icônes du menu.</summary>
public static class Icons
{
    /// <summary>
    /// Each constant holds one character that is meant to be drawn in the Segoe MDL2 icon font.
    /// </summary>
    public const string Tag = "\uE8EC";
    public const string Money = "\uE8C7";
    public const string Sync = "\uE895";
    public const string Download = "\uE896";
    public const string Key = "\uE8D7";
    public const string Checklist = "\uE9D5";
    public const string Shop = "\uE719";
    public const string Settings = "\uE713";
}

/// <summary>
/// Interface commune des ViewModels qui peuvent être réactualisés.
/// </summary>
public interface IRefreshable
{
    void Refresh();
}
