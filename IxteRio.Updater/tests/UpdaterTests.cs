/*
 * These tests run the updater against a temporary install folder, with a new RSA key made for each
 * test class instance. The helpers place text in the object cache under its SHA-256 hash, sign a
 * serialised manifest with RSA-PSS over SHA-256, and install it using the matching PEM public key.
 * The tests cover signature checks, install and rollback, Recover after a copied mid-install
 * folder, cache cleaning, the manifest rules and path validation. Dispose removes the key and the
 * whole folder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxteRio.Updater.Tests;

public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// The GUID suffix gives each test instance its own install root, so tests do not share caches,
    /// journals or state.
    /// </summary>
    private readonly string root = Paths.Root(Path.Combine(Path.GetTempPath(), "ixterio-tests-" + Guid.NewGuid().ToString("N")));
    /// <summary>
    /// The private key signs the manifests; Pem exports only the public half, which is the form
    /// Verify, Install and Recover take.
    /// </summary>
    private readonly RSA key = RSA.Create(2048);
    private string Pem => key.ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// Passing true reaches inside the metadata folder, which the plain Paths.At call refuses, as
    /// AtRefusesTheMetadataFolderAndLinkedFolders shows.
    /// </summary>
    private string Journal => Paths.At(root, ".ixterio-updater/transaction.json", true);

    public void Dispose()
    {
        key.Dispose();
        Directory.Delete(root, true);
    }

    // Puts the text into the cache as the object its release file is copied from.
    private ReleaseFile Cached(string path, string text, string kind = "content")
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // The hash is both the object's file name and the manifest Sha256, so Object is "objects/"
        // + hash; Cached("Data/map.bin", "map") gives Size 3.
        var hash = Paths.Hash(bytes);
        var blob = ClientUpdater.Blob(root, hash);
        Paths.MakeParent(blob);
        File.WriteAllBytes(blob, bytes);
        return new ReleaseFile(path, bytes.Length, hash, "objects/" + hash, kind);
    }

    private (ReleaseManifest Release, byte[] Bytes, byte[] Signature) Signed(ReleaseManifest release)
    {
        // The signature covers exactly these bytes, serialised with Wire.Json, and the tests pass
        // the same bytes to Verify.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(release, Wire.Json);
        return (release, bytes, key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss));
    }

    private (ReleaseManifest Release, byte[] Bytes, byte[] Signature) Signed(params ReleaseFile[] files) =>
        Signed(new ReleaseManifest(1, "2.0", 2, "StartGame.exe", null!, [.. files]));

    /// <summary>
    /// progress receives the phase, a done count, a total and a file; the crash test hooks into it.
    /// </summary>
    private Task Install((ReleaseManifest Release, byte[] Bytes, byte[] Signature) s, Action<string, int, int, string?>? progress = null) =>
        Installer.Install(root, s.Release, s.Bytes, s.Signature, Pem, s.Release.Files, CancellationToken.None, progress);

    private void Write(string path, string text)
    {
        // MakeParent runs first because nested paths such as Data/map.bin may have no folder yet.
        Paths.MakeParent(Paths.At(root, path));
        File.WriteAllText(Paths.At(root, path), text);
    }

    /// <summary>
    /// A missing file reads as null, so tests can assert a file was never created or was removed.
    /// </summary>
    private string? Read(string path) => File.Exists(Paths.At(root, path)) ? File.ReadAllText(Paths.At(root, path)) : null;

    private static void Copy(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            // The relative path keeps the tree's layout, metadata folder included, under the
            // target.
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    [Fact]
    public void SignedManifestIsAcceptedAndOneChangedByteIsRefused()
    {
        var s = Signed(Cached("StartGame.exe", "client", "client"));
        Assert.Equal("2.0", Signature.Verify(s.Bytes, s.Signature, Pem).Version);
        var changed = s.Bytes.ToArray();
        // The index ^3 flips the low bit of the third-last byte; the unchanged signature must then
        // fail with InvalidSignature.
        changed[^3] ^= 1;
        Assert.Equal("InvalidSignature", Assert.Throws<UpdateException>(() => Signature.Verify(changed, s.Signature, Pem)).Code);
    }

    [Fact]
    public async Task InstallReplacesAddsKeepsPreferencesAndReadsBackThroughTheIndex()
    {
        Write("StartGame.exe", "old client");
        Write("LauncherPrefs.json", "mine");
        // LauncherPrefs.json has kind preferences, and the next assertion shows the existing
        // "mine" is kept instead of the release's "defaults".
        var s = Signed(Cached("StartGame.exe", "new client", "client"), Cached("Data/map.bin", "map"), Cached("LauncherPrefs.json", "defaults", "preferences"));
        await Install(s);
        Assert.Equal(["new client", "map", "mine"], new[] { Read("StartGame.exe")!, Read("Data/map.bin")!, Read("LauncherPrefs.json")! });
        // This is the caller's commit order: verify every file, store the state with the manifest
        // hash, write the index, then read both back.
        await Installer.VerifyAll(root, s.Release, CancellationToken.None);
        Installer.CommitState(root, s.Release, Paths.Hash(s.Bytes));
        InstalledIndex.Write(root, s.Bytes, s.Signature);
        var state = Wire.Read<InstalledState>(File.ReadAllBytes(Paths.At(root, ".ixterio-updater/state.json", true)));
        Assert.Equal(s.Release.Files, (await InstalledIndex.Read(root, state, Pem, CancellationToken.None)).Files);
    }

    [Fact]
    public async Task CorruptCacheObjectFailsTheInstallAndRestoresTheEarlierFiles()
    {
        Write("StartGame.exe", "old client");
        var s = Signed(Cached("StartGame.exe", "new client", "client"), Cached("Data/map.bin", "map"));
        // The cached map object is overwritten with other bytes of the same length, so only its
        // hash differs from the manifest.
        File.WriteAllText(ClientUpdater.Blob(root, s.Release.Files[1].Sha256), "pam");
        Assert.Equal("CacheCorrupt", (await Assert.ThrowsAsync<UpdateException>(() => Install(s))).Code);
        Assert.Equal("old client", Read("StartGame.exe"));
        Assert.Null(Read("Data/map.bin"));
        Assert.False(File.Exists(Journal));
    }

    [Fact]
    public async Task RecoverUndoesAnInterruptedTransaction()
    {
        Write("StartGame.exe", "old client");
        var s = Signed(Cached("StartGame.exe", "new client", "client"), Cached("Data/map.bin", "map"));
        // The folder is copied as it stands once the first file was replaced, which is what a
        // crash at that moment leaves behind.
        var crashed = root + "-crashed";
        // The snapshot is taken when the Installing phase reports one file done, so it still holds
        // the transaction journal.
        await Install(s, (phase, done, _, _) => { if (phase == "Installing" && done == 1) Copy(root, crashed); });
        Directory.Delete(root, true);
        // The snapshot replaces the live folder, leaving the new client in place beside a pending
        // journal.
        Directory.Move(crashed, root);
        Assert.Equal("new client", Read("StartGame.exe"));
        await Installer.Recover(root, Pem, CancellationToken.None);
        Assert.Equal("old client", Read("StartGame.exe"));
        Assert.False(File.Exists(Journal));
    }

    [Fact]
    public void CleanKeepsObjectsWhileATransactionIsPendingAndRemovesThemOnceCommitted()
    {
        var s = Signed(Cached("StartGame.exe", "client", "client"));
        var blob = ClientUpdater.Blob(root, s.Release.Files[0].Sha256);
        // Any journal file, even "{}", counts as a pending transaction, and Clean must then keep
        // the cached object.
        File.WriteAllText(Journal, "{}");
        CommittedCache.Clean(root, s.Release);
        Assert.True(File.Exists(blob));
        File.Delete(Journal);
        // With the journal gone, Clean deletes the object even though the release passed in lists
        // it.
        CommittedCache.Clean(root, s.Release);
        Assert.False(File.Exists(blob));
    }

    [Theory]
    [InlineData("schema", "InvalidManifest")]
    [InlineData("entrypoint", "InvalidEntrypoint")]
    [InlineData("no client", "InvalidManifest")]
    [InlineData("same path in another case", "InvalidManifest")]
    [InlineData("object not named by its hash", "InvalidManifest")]
    [InlineData("preferences outside the allowed paths", "InvalidManifest")]
    [InlineData("preferences path as code", "InvalidManifest")]
    [InlineData("two launchers", "InvalidManifest")]
    [InlineData("helper not listed", "InvalidManifest")]
    [InlineData("bootstrap counts the launcher", "InvalidManifest")]
    [InlineData("chunks do not cover the package", "InvalidManifest")]
    [InlineData("bootstrap", null)]
    public void VerifyAppliesTheManifestRules(string rule, string? code)
    {
        var client = Cached("StartGame.exe", "client", "client");
        var data = Cached("Data/map.bin", "map");
        var launcher = Cached("Launcher.exe", "launcher", "launcher");
        // The hash of one byte only gives the package a hash-shaped name; no zip object is written
        // to the cache.
        var zip = Paths.Hash([1]);
        // The bootstrap zip carries the client and the data file, not the launcher.
        BootstrapPackage Bootstrap(long expanded, int count, params long[] offsets) =>
            new("zip", 100, zip, "objects/" + zip, expanded, count, [.. offsets.Zip(offsets.Skip(1).Append(100), (from, to) => new BootstrapChunk(from, to - from, zip))]);
        var release = new ReleaseManifest(1, "2.0", 2, "StartGame.exe", null!, [client, data, launcher]);
        // Every case breaks one rule on an otherwise valid manifest; the bootstrap case counts two
        // files, the client and the data, because InBootstrap leaves out the launcher.
        release = rule switch
        {
            "schema" => release with { Schema = 2 },
            "entrypoint" => release with { ClientExe = "Bin/StartGame.exe" },
            "no client" => release with { Files = [client with { Kind = "content" }, data] },
            "same path in another case" => release with { Files = [client, data, data with { Path = "DATA/map.bin" }] },
            "object not named by its hash" => release with { Files = [client, data with { Object = "objects/map" }] },
            "preferences outside the allowed paths" => release with { Files = [client, data with { Kind = "preferences" }] },
            "preferences path as code" => release with { Files = [client, data with { Path = "LauncherPrefs.json", Kind = "helper" }] },
            "two launchers" => release with { Files = [client, launcher, launcher with { Path = "Other.exe" }] },
            "helper not listed" => release with { HelperExe = "Helper.exe" },
            "bootstrap counts the launcher" => release with { BootstrapPackage = Bootstrap(client.Size + data.Size + launcher.Size, 3, 0) },
            "chunks do not cover the package" => release with { BootstrapPackage = Bootstrap(client.Size + data.Size, 2, 0, 40) with { Size = 120 } },
            _ => release with { BootstrapPackage = Bootstrap(client.Size + data.Size, 2, 0, 40) },
        };
        var s = Signed(release);
        // A null code marks the valid case, which must keep its BootstrapPackage after
        // verification.
        if (code is null)
            Assert.NotNull(Signature.Verify(s.Bytes, s.Signature, Pem).BootstrapPackage);
        else
            Assert.Equal(code, Assert.Throws<UpdateException>(() => Signature.Verify(s.Bytes, s.Signature, Pem)).Code);
    }

    /// <summary>
    /// Each name is refused with InvalidPath: empty, absolute, backslashed, drive-relative, a
    /// parent or empty segment, a trailing dot or space, a wildcard, a device name, a decomposed
    /// accent, or the metadata folder in another case.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("/etc/passwd")]
    [InlineData("Data\\map.bin")]
    [InlineData("C:map.bin")]
    [InlineData("Data/../map.bin")]
    [InlineData("Data//map.bin")]
    [InlineData("Data/map.")]
    [InlineData("Data/map ")]
    [InlineData("Data/m?p.bin")]
    [InlineData("Data/nul.txt")]
    [InlineData("LPT1")]
    [InlineData("Cafe\u0301.txt")]
    [InlineData(".IXTERIO-UPDATER/state.json")]
    public void ValidateRelativeRefusesUnsafeNames(string path) =>
        Assert.Equal("InvalidPath", Assert.Throws<UpdateException>(() => Paths.ValidateRelative(path)).Code);

    [Fact]
    public void AtRefusesTheMetadataFolderAndLinkedFolders()
    {
        // Without the true flag, the metadata folder cannot be reached.
        Assert.Equal("InvalidPath", Assert.Throws<UpdateException>(() => Paths.At(root, ".ixterio-updater/state.json")).Code);
        // Data becomes a link to the temp folder, and any path through it must be refused with
        // ReparsePoint.
        Directory.CreateSymbolicLink(Path.Combine(root, "Data"), Path.GetTempPath());
        Assert.Equal("ReparsePoint", Assert.Throws<UpdateException>(() => Paths.At(root, "Data/map.bin")).Code);
    }
}
