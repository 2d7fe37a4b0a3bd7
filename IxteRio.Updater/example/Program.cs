using IxteRio.Updater;

// A caller's part: installs a signed release from a local folder into an install folder.
// Usage: <install folder> <release folder> <public key PEM file>
if (args.Length != 3)
{
    Console.Error.WriteLine("Uso: <pasta de instalacao> <pasta da versao> <chave publica PEM>");
    return 2;
}
try
{
    var ct = CancellationToken.None;
    var root = Paths.Root(args[0]);
    var key = File.ReadAllText(args[2]);
    // An earlier run that stopped halfway is rolled back before anything new is written.
    await Installer.Recover(root, key, ct);
    foreach (var source in Directory.EnumerateFiles(Path.Combine(args[1], "objects")))
    {
        var hash = Path.GetFileName(source);
        if (!Paths.IsHash(hash)) continue;
        var blob = ClientUpdater.Blob(root, hash);
        Paths.MakeParent(blob);
        File.Copy(source, blob, true);
    }
    var manifest = File.ReadAllBytes(Path.Combine(args[1], "manifest.json"));
    var signature = File.ReadAllBytes(Path.Combine(args[1], "manifest.json.sig"));
    var release = Signature.Verify(manifest, signature, key);
    await Installer.Install(root, release, manifest, signature, key, release.Files, ct,
        (phase, done, total, file) => Console.WriteLine($"{phase} {done}/{total} {file}"));
    await Installer.VerifyAll(root, release, ct);
    Installer.CommitState(root, release, Paths.Hash(manifest));
    InstalledIndex.Write(root, manifest, signature);
    var state = Wire.Read<InstalledState>(File.ReadAllBytes(Paths.At(root, ".ixterio-updater/state.json", true)));
    var installed = await InstalledIndex.Read(root, state, key, ct);
    CommittedCache.Clean(root, installed);
    Console.WriteLine($"Versao {installed.Version} instalada: {Paths.At(root, installed.ClientExe)}");
    return 0;
}
catch (UpdateException ex)
{
    Console.Error.WriteLine($"{ex.Code}: {ex.Message}");
    return 1;
}
