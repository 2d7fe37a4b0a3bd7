/*
 * Checks an RSA-PSS SHA-256 signature over the raw manifest bytes before parsing them, then checks
 * the parsed ReleaseManifest's structure and returns it. Any broken rule throws UpdateException,
 * except a size sum that overflows. KeyHash fingerprints a public key as the SHA-256 of its
 * SubjectPublicKeyInfo.
 */
using System.Security.Cryptography;
namespace IxteRio.Updater;
internal static class Signature {
    internal static ReleaseManifest Verify(byte[] bytes, byte[] signature, string publicKeyPem) {
        // Caps the manifest at 16 MiB and the signature at 16 KiB, and rejects PEM text that
        // contains a private key.
        if (bytes.Length > 16 * 1024 * 1024 || signature.Length > 16 * 1024 || publicKeyPem.Contains("PRIVATE KEY", StringComparison.Ordinal)) throw new UpdateException("InvalidManifest", "Manifesto/chave invalido.");
        using var key = RSA.Create(); key.ImportFromPem(publicKeyPem);
        // A key under 2048 bits is rejected even when the signature itself verifies.
        if (key.KeySize < 2048 || !key.VerifyData(bytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss)) throw new UpdateException("InvalidSignature", "Assinatura do pacote nao confere.");
        var release = Wire.Read<ReleaseManifest>(bytes);
        if (release.Schema != 1 || string.IsNullOrWhiteSpace(release.Version) || release.Version.Length > 100 || release.Sequence < 1 || release.Files == null || release.Files.Count is < 1 or > 100000) throw new UpdateException("InvalidManifest", "Cabecalho do manifesto invalido.");
        Paths.ValidateRelative(release.ClientExe); if (!release.ClientExe.Equals("StartGame.exe", StringComparison.Ordinal)) throw new UpdateException("InvalidEntrypoint", "A entrada do cliente deve ser StartGame.exe na raiz."); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long total = 0;
        // Duplicate paths are compared ignoring case, so "a.txt" and "A.TXT" clash. The
        // preferences kind is allowed only on the three allowed paths, and those paths may never
        // be code kinds. A total that overflows throws OverflowException.
        foreach (var file in release.Files) { Paths.ValidateRelative(file.Path); if (!seen.Add(file.Path) || !Paths.IsHash(file.Sha256) || file.Size is < 0 or > 68719476736 || file.Object != "objects/" + file.Sha256 || file.Kind is not ("content" or "client" or "launcher" or "helper" or "preferences")) throw new UpdateException("InvalidManifest", "Entrada do manifesto invalida."); if (file.Kind == "preferences" && !Preferences.Allowed(file.Path) || Preferences.Allowed(file.Path) && file.Kind is "client" or "launcher" or "helper") throw new UpdateException("InvalidManifest", "Preferences e restrito aos tres paths de configuracao e nunca pode ser codigo."); checked { total += file.Size; } }
        // The client entry must match ClientExe exactly, including case.
        if (total > 1099511627776 || !release.Files.Any(f => f.Path == release.ClientExe && f.Kind == "client")) throw new UpdateException("InvalidManifest", "Entrada/tamanho de cliente invalido.");
        if (release.Files.Count(f => f.Kind == "launcher") > 1) throw new UpdateException("InvalidManifest", "Somente um launcher e permitido.");
        if (release.HelperExe is not null && !release.Files.Any(f => f.Path == release.HelperExe && f.Kind == "helper")) throw new UpdateException("InvalidManifest", "Helper nao esta no manifesto assinado.");
        var package = release.BootstrapPackage;
        // A bootstrap zip of at least 22 bytes must declare ExpandedSize and FileCount equal to
        // the totals over the files that ClientUpdater.InBootstrap selects.
        if (package is not null && (package.Format != "zip" || !Paths.IsHash(package.Sha256) || package.Size is < 22 or > 68719476736 || package.Object != "objects/" + package.Sha256 || package.ExpandedSize != release.Files.Where(ClientUpdater.InBootstrap).Sum(f => f.Size) || package.FileCount != release.Files.Count(ClientUpdater.InBootstrap))) throw new UpdateException("InvalidManifest", "Pacote inicial nao corresponde ao manifesto assinado.");
        // Chunks must be contiguous from 0, each 1 byte to 64 MiB, and sum exactly to the package
        // size. For a size of 100, chunks (0,60) and (60,40) pass, while (0,60) and (70,30) fail.
        if (package is not null) { if (package.Chunks == null || package.Chunks.Count is < 1 or > 2048) throw new UpdateException("InvalidManifest", "Indice de retomada do pacote invalido."); long next = 0; foreach (var chunk in package.Chunks) { if (chunk.Offset != next || chunk.Size is < 1 or > 67108864 || !Paths.IsHash(chunk.Sha256)) throw new UpdateException("InvalidManifest", "Intervalo do pacote invalido."); checked { next += chunk.Size; } } if (next != package.Size) throw new UpdateException("InvalidManifest", "Intervalos nao cobrem o pacote completo."); }
        return release;
    }
    internal static string KeyHash(string publicKeyPem) { using var key = RSA.Create(); key.ImportFromPem(publicKeyPem); return Paths.Hash(key.ExportSubjectPublicKeyInfo()); }
}
