/*
 * Runs the workstation update cycle. CheckAsync fetches a signed manifest for a channel and passes
 * it to the static Evaluate, which checks the signature before reading any manifest field and then
 * classifies the result. DownloadAndVerifyAsync streams the package into the staging directory and
 * returns its path only after VerifyPackage has matched its size and SHA-256. PrepareInstall backs
 * up the local store and records a pending_update state. None of these methods starts the
 * installer.
 */
using System.Net.Http.Json;
using System.Text.Json;
using NorvaNor.Domain.Updates;
using NorvaNor.Infrastructure.Crypto;
using NorvaNor.Infrastructure.Local;

namespace NorvaNor.Infrastructure.Updates;

/// <summary>
/// Cycle de mise à jour côté poste : interroge le serveur, vérifie le manifeste signé, télécharge,
/// vérifie le paquet. L'ordre des garanties est volontairement invariant :
/// 1) signature du manifeste ; 2) intégrité du paquet (SHA-256 + taille) ; 3) confirmation par PIN
/// (faite par l'appelant juste avant l'installation, jamais automatique) ; 4) sauvegarde puis arrêt.
/// </summary>
public sealed class UpdateService
{
    private readonly HttpClient _http;
    /// <summary>
    /// Base64 public key given to Signatures.Verify; every manifest is checked against it.
    /// </summary>
    private readonly string _publicKey;
    private readonly string _stagingDir;
    private readonly string _installedVersion;

    public UpdateService(HttpClient http, string manifestPublicKeyBase64, string stagingDir, string installedVersion)
    {
        _http = http;
        _publicKey = manifestPublicKeyBase64;
        _stagingDir = stagingDir;
        _installedVersion = installedVersion;
    }

    public string InstalledVersion => _installedVersion;

    public async Task<UpdateCheck> CheckAsync(string channel, CancellationToken ct = default)
    {
        SignedManifest? signed;
        try
        {
            // The channel is escaped so it stays inside one path segment. A JSON null body yields
            // null, which Evaluate reports as UpToDate.
            signed = await _http.GetFromJsonAsync<SignedManifest>($"api/v1/updates/{Uri.EscapeDataString(channel)}/manifest", Json.Options, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Network failures, non-success status codes (GetFromJsonAsync throws
            // HttpRequestException for them), timeouts and cancellation all end here as Offline,
            // with no manifest.
            return new UpdateCheck(UpdateCheckStatus.Offline, null, "Serveur de mise à jour injoignable.");
        }
        return Evaluate(signed, _publicKey, _installedVersion);
    }

    /// <summary>Décision pure (testable) à partir d'un manifeste signé brut.</summary>
    public static UpdateCheck Evaluate(SignedManifest? signed, string publicKey, string installedVersion)
    {
        // No manifest means nothing to install, so the result carries neither a manifest nor a
        // message.
        if (signed is null) { return new UpdateCheck(UpdateCheckStatus.UpToDate, null, null); }

        byte[] manifestBytes, sig;
        // Undecodable base64, in the manifest or in its signature, is reported as a signature
        // failure, so callers get a single refusal path.
        try { manifestBytes = Convert.FromBase64String(signed.ManifestBase64); sig = Convert.FromBase64String(signed.SignatureBase64); }
        catch (FormatException) { return new UpdateCheck(UpdateCheckStatus.InvalidSignature, null, "Manifeste illisible."); }

        // The signature covers the raw decoded bytes, so verification runs before deserialization
        // and no field of an unverified manifest is ever read.
        if (!Signatures.Verify(manifestBytes, sig, publicKey))
        {
            return new UpdateCheck(UpdateCheckStatus.InvalidSignature, null,
                "Signature du manifeste invalide : mise à jour refusée.");
        }

        var m = JsonSerializer.Deserialize<UpdateManifest>(manifestBytes, Json.Options)!;
        // A paused manifest, or one where SemVer.Compare returns zero or less, means nothing to
        // do. This check comes first, so a paused feed reports UpToDate even when the installed
        // version is below MinimumSupportedVersion.
        if (m.Paused || SemVer.Compare(m.Version, installedVersion) <= 0)
        {
            return new UpdateCheck(UpdateCheckStatus.UpToDate, m, null);
        }
        // Example: the manifest is newer (Compare > 0) but the installed version is below the
        // minimum (Compare < 0). That yields Unsupported regardless of Required, and the manifest
        // is still returned so the mandatory update can be offered.
        if (SemVer.Compare(installedVersion, m.MinimumSupportedVersion) < 0)
        {
            return new UpdateCheck(UpdateCheckStatus.Unsupported, m,
                "Cette version n'est plus prise en charge : la mise à jour est obligatoire.");
        }
        // Past the checks above, Required only chooses between the two "available" statuses.
        return new UpdateCheck(m.Required ? UpdateCheckStatus.Required : UpdateCheckStatus.Available, m, null);
    }

    /// <summary>
    /// Télécharge le paquet puis vérifie son intégrité. Retourne le chemin du paquet vérifié.
    /// Ne lance jamais l'installation : l'appelant la déclenche après confirmation explicite.
    /// </summary>
    public async Task<string> DownloadAndVerifyAsync(UpdateManifest m, IProgress<double>? progress, CancellationToken ct = default)
    {
        Directory.CreateDirectory(_stagingDir);
        // The file name comes from the manifest version, so a rerun for the same version
        // overwrites the earlier staged file.
        var target = Path.Combine(_stagingDir, $"NorvaNor-Setup-{m.Version}.exe");

        // ResponseHeadersRead lets the body stream through in 81920-byte chunks instead of being
        // buffered whole in memory.
        using (var res = await _http.GetAsync(m.PackageUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            res.EnsureSuccessStatusCode();
            await using var src = await res.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(target);
            var buffer = new byte[81920];
            long total = 0;
            int n;
            while ((n = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                total += n;
                // Progress is the fraction of the declared size. For example, 250,000 of 1,000,000
                // bytes reports 0.25. A declared size of 0 always reports 0, and a body longer
                // than declared reports above 1.
                progress?.Report(m.PackageSize > 0 ? (double)total / m.PackageSize : 0);
            }
        }
        // Verification runs only after the using block has disposed the destination stream, so the
        // hash reads the fully written file.
        VerifyPackage(target, m);
        return target;
    }

    /// <summary>Intégrité du paquet : taille ET SHA-256 exacts, sinon le paquet est supprimé.</summary>
    public static void VerifyPackage(string path, UpdateManifest m)
    {
        string sha;
        long length;
        using (var fs = File.OpenRead(path))
        {
            // The length is read from the open stream before hashing consumes it.
            length = fs.Length;
            sha = Signatures.Sha256Hex(fs);
        }
        // Both size and hash must match. The hex comparison ignores case, so upper- or lowercase
        // digests in the manifest are accepted.
        if (length != m.PackageSize || !string.Equals(sha, m.PackageSha256, StringComparison.OrdinalIgnoreCase))
        {
            // The mismatched file is removed so it cannot be installed later. Its stream is
            // already closed, which lets the delete proceed.
            File.Delete(path);
            throw new InvalidDataException("Le paquet téléchargé ne correspond pas au manifeste signé : installation refusée.");
        }
    }

    /// <summary>Sauvegarde la base locale avant l'installation (jamais après). Retourne le dossier de sauvegarde.</summary>
    public static string PrepareInstall(LocalStore store, string backupDir, UpdateManifest m, string installedVersion)
    {
        // The backup runs first; if it throws, no pending_update state is written.
        var bak = store.Backup(backupDir);
        // Records the source version, the target version and the backup folder as JSON; the @from
        // escape serializes as the property name from.
        store.SetState("pending_update", JsonSerializer.Serialize(new
        {
            @from = installedVersion,
            to = m.Version,
            backup = bak
        }, Json.Options));
        return bak;
    }
}

/// <summary>Résultat d'un contrôle de mise à jour, sans jamais lancer l'installation.</summary>
public sealed record UpdateCheck(UpdateCheckStatus Status, UpdateManifest? Manifest, string? Message);
