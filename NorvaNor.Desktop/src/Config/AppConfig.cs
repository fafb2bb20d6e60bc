/*
 * Reads the JSON configuration that the installer writes to the machine-wide program data folder
 * and turns it into an immutable record. Load reports every failure as a French message instead of
 * throwing for the expected cases. It checks that the file exists, deserializes the file with the
 * shared Json.Options, and rejects a null result or an ApiBaseUrl that is not an absolute URI.
 */
using System.Text.Json;
using NorvaNor.Infrastructure;

namespace NorvaNor.Desktop.Config;

/// <summary>Valeurs écrites par l'installeur dans c:\ProgramData\NorvaNor\config.json
/// (l'installeur renseigne l'adresse du serveur).</summary>
public sealed record AppConfig
{
    public required string ApiBaseUrl { get; init; }
    public string UpdateChannel { get; init; } = "stable";
    public string? ManifestPublicKey { get; init; }
    public string? LicensePublicKey { get; init; }

    public ExpenseDefaults ExpenseDefaults { get; init; } = new();

    public static string ProgramDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorvaNor");

    /// <summary>
    /// Per-user folder under LocalApplicationData, unlike ProgramDataDir, which all users of the
    /// machine share.
    /// </summary>
    public static string UserDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvaNor");

    public static string ConfigPath => Path.Combine(ProgramDataDir, "config.json");

    /// <summary>Licence hors-ligne : déposer son contenu dans ce fichier.</summary>
    public static string LicensePath => Path.Combine(ProgramDataDir, "license.txt");

    /// <returns>(config, null) ou (null, message d'erreur en français).</returns>
    public static (AppConfig? Config, string? Error) Load()
    {
        // A missing file returns its error before any read, so the try block only handles read and
        // parse failures.
        if (!File.Exists(ConfigPath))
        {
            return (null, "Fichier de configuration introuvable : " + ConfigPath);
        }

        try
        {
            AppConfig? cfg = JsonSerializer.Deserialize<AppConfig>(
                File.ReadAllText(ConfigPath), Json.Options);
            // A relative address such as "api/v1" fails TryCreate with UriKind.Absolute, so the
            // whole configuration is rejected rather than returned.
            if (cfg is null || !Uri.TryCreate(cfg.ApiBaseUrl, UriKind.Absolute, out _))
            {
                return (null, "Adresse du serveur invalide dans la configuration.");
            }
            return (cfg, null);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Only these three exception types are turned into a message; any other exception
            // reaches the caller.
            return (null, "Configuration illisible : " + ex.Message);
        }
    }
}

/// <summary>Défauts de l'écran des charges.</summary>
public sealed record ExpenseDefaults(bool AffectsCash = true);
