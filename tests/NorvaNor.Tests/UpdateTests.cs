/*
 * Updates: the signed manifest's verdicts, the package download that keeps only a file matching
 * the manifest, the backup made before an install, and version comparison.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using NorvaNor.Domain.Updates;
using NorvaNor.Infrastructure;
using NorvaNor.Infrastructure.Crypto;
using NorvaNor.Infrastructure.Updates;

namespace NorvaNor.Tests;

/// <summary>
/// The tests sign manifests with a key pair made at run time and serve them, and the packages, from
/// fake HTTP handlers.
/// </summary>
public class UpdateTests
{
    static readonly (string Public, string Private) Keys = Signatures.NewKeyPair();
    /// <summary>
    /// The manifest's size and SHA-256 hex are computed from these random bytes, so a download of
    /// them matches unless a test overrides a field.
    /// </summary>
    static readonly byte[] Package = RandomNumberGenerator.GetBytes(200_000);

    /// <summary>
    /// With the defaults, version 1.2.0 and minimum 1.0.0 against an installed 1.0.0 give
    /// Available.
    /// </summary>
    static UpdateManifest Manifest(string version = "1.2.0", string minimum = "1.0.0", bool required = false) => new()
    {
        Version = version, MinimumSupportedVersion = minimum, Required = required, PackageUrl = "packages/setup.exe",
        PackageSize = Package.Length, PackageSha256 = Convert.ToHexString(SHA256.HashData(Package)),
    };

    /// <summary>
    /// The exact UTF-8 bytes that were signed travel as Base64 next to the signature, so
    /// verification works on the decoded payload rather than on a new serialisation.
    /// </summary>
    static SignedManifest Sign(UpdateManifest m, string privateKey)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(m, Json.Options);
        return new(Convert.ToBase64String(bytes), Convert.ToBase64String(Signatures.Sign(bytes, privateKey)));
    }

    /// <summary>
    /// Each call gives a new path under the temp folder. The directory is not created here.
    /// </summary>
    static string TempDir() => Path.Combine(Path.GetTempPath(), "norvanor-tests", Guid.NewGuid().ToString());

    [Fact]
    public void Evaluate_classifies_a_signed_manifest()
    {
        UpdateCheckStatus Status(UpdateManifest m, string installed = "1.0.0", string? key = null) =>
            UpdateService.Evaluate(Sign(m, key ?? Keys.Private), Keys.Public, installed).Status;

        // A missing manifest counts as up to date.
        Assert.Equal(UpdateCheckStatus.UpToDate, UpdateService.Evaluate(null, Keys.Public, "1.0.0").Status);
        Assert.Equal(UpdateCheckStatus.UpToDate, Status(Manifest(version: "1.0.0")));
        // A paused manifest reports up to date even though 1.2.0 is newer.
        Assert.Equal(UpdateCheckStatus.UpToDate, Status(Manifest() with { Paused = true }));
        Assert.Equal(UpdateCheckStatus.Available, Status(Manifest()));
        Assert.Equal(UpdateCheckStatus.Required, Status(Manifest(required: true)));
        // The installed 1.0.0 is below the 1.1.0 minimum.
        Assert.Equal(UpdateCheckStatus.Unsupported, Status(Manifest(minimum: "1.1.0")));
        Assert.Equal(UpdateCheckStatus.InvalidSignature, Status(Manifest(), key: Signatures.NewKeyPair().PrivateKeyBase64));
        Assert.Equal("1.2.0", UpdateService.Evaluate(Sign(Manifest(), Keys.Private), Keys.Public, "1.0.0").Manifest!.Version);
    }

    [Fact]
    public async Task CheckAsync_reads_the_channel_manifest_or_reports_offline()
    {
        // Every request gets the same signed manifest as JSON.
        var handler = new FakeHandler(_ => TestSupport.Answer(Sign(Manifest(), Keys.Private)));
        var check = await new UpdateService(TestSupport.Client(handler), Keys.Public, TempDir(), "1.0.0").CheckAsync("stable");
        Assert.Equal(UpdateCheckStatus.Available, check.Status);
        Assert.Equal("/api/v1/updates/stable/manifest", handler.Seen[0].Request.RequestUri!.AbsolutePath);

        // A 502 answer is reported as Offline.
        var down = new UpdateService(TestSupport.Client(new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.BadGateway))), Keys.Public, TempDir(), "1.0.0");
        Assert.Equal(UpdateCheckStatus.Offline, (await down.CheckAsync("stable")).Status);
    }

    [Fact]
    public async Task Download_keeps_a_matching_package_and_deletes_a_mismatch()
    {
        var staging = TempDir();
        var service = new UpdateService(
            TestSupport.Client(new FakeHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Package) })),
            Keys.Public, staging, "1.0.0");
        double last = 0;

        var path = await service.DownloadAndVerifyAsync(Manifest(), new SyncProgress(p => last = p));
        Assert.Equal(Package, File.ReadAllBytes(path));
        Assert.Equal(1.0, last);

        // A size of 1 against 200,000 bytes, and then an all-zero hash, must both be rejected.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAndVerifyAsync(Manifest() with { PackageSize = 1 }, null));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAndVerifyAsync(Manifest() with { PackageSha256 = new string('0', 64) }, null));
        // After the two rejected downloads, the test expects no files directly in the staging
        // directory.
        Assert.Empty(Directory.GetFiles(staging));
    }

    [Fact]
    public void PrepareInstall_backs_up_the_store_and_records_the_pending_update()
    {
        var store = TestSupport.TempStore();
        // The marker is written before the backup so that the copy's contents can be checked.
        store.SetState("marker", "présent");
        var backupDir = TempDir();

        var backup = UpdateService.PrepareInstall(store, backupDir, Manifest(), "1.0.0");

        // The returned path opens as a store of its own that holds the marker.
        Assert.Equal("présent", new NorvaNor.Infrastructure.Local.LocalStore(backup).GetState("marker"));
        // The pending update is stored as JSON with from, to and backup properties.
        using var pending = JsonDocument.Parse(store.GetState("pending_update")!);
        Assert.Equal("1.0.0", pending.RootElement.GetProperty("from").GetString());
        Assert.Equal("1.2.0", pending.RootElement.GetProperty("to").GetString());
        Assert.Equal(backup, pending.RootElement.GetProperty("backup").GetString());
    }

    [Fact]
    public void SemVer_compares_numerically_part_by_part()
    {
        // The parts are compared as numbers, so 10 ranks above 9, although "10" sorts before "9"
        // as text.
        Assert.True(SemVer.Compare("2.10.0", "2.9.0") > 0);
        Assert.True(SemVer.Compare("1.0.0", "1.0.1") < 0);
        // A missing third part counts as equal to 0.
        Assert.Equal(0, SemVer.Compare("2.1", "2.1.0"));
    }

    sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
