/*
 * Finds and checks the signed release manifest of the installed version. Write stores a manifest
 * and its signature under the manifest's hash, and Read finds them again from the hash kept in
 * InstalledState. Read accepts a copy only if its hash matches, its signature verifies and its
 * sequence and version agree; otherwise it scans transaction folders for a copy, then asks for
 * repair.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace IxteRio.Updater;

internal sealed record HelperAck(string PlanSha256, int Pid, long StartTicks);

internal sealed record HelperPreparing(string PlanSha256, int FilesChecked, int FilesTotal, string CurrentFile);

internal static class Wire
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Deserialize can return null, for example on the JSON literal null; that becomes an
    /// InvalidJson error.
    /// </summary>
    internal static T Read<T>(byte[] bytes) => JsonSerializer.Deserialize<T>(bytes, Json) ?? throw new UpdateException("InvalidJson", "Documento vazio ou invalido.");
}

internal static class InstalledIndex
{
    internal static void Write(string root, byte[] manifest, byte[] signature)
    {
        // The hash in the file names lets Read locate both files from
        // InstalledState.ManifestSha256 alone.
        var hash = Paths.Hash(manifest);
        Paths.AtomicWrite(Paths.At(root, $".ixterio-updater/releases/{hash}.json", true), manifest);
        Paths.AtomicWrite(Paths.At(root, $".ixterio-updater/releases/{hash}.sig", true), signature);
    }
    internal static async Task<ReleaseManifest> Read(string root, InstalledState state, string key, CancellationToken ct)
    {
        async Task<ReleaseManifest?> Load(string manifest, string signature)
        {
            // Checked before reading: 16 << 20 is 16,777,216 bytes for the manifest, 16384 for the
            // signature.
            if (!File.Exists(manifest) || !File.Exists(signature) || new FileInfo(manifest).Length > 16 << 20 || new FileInfo(signature).Length > 16384) return null;
            var bytes = await File.ReadAllBytesAsync(manifest, ct);
            // A mismatch returns null rather than throwing, so the transaction copies still get
            // tried.
            if (Paths.Hash(bytes) != state.ManifestSha256) return null;
            var sig = await File.ReadAllBytesAsync(signature, ct);
            var loaded = Signature.Verify(bytes, sig, key);
            // A copy with matching hash but differing sequence or version ends the whole search.
            if (loaded.Sequence != state.Sequence || loaded.Version != state.Version) throw new UpdateException("RepairRequired", "Versao do indice instalado divergente; use Reparar.");
            return loaded;
        }
        // Checked first because the hash becomes part of the file names below.
        if (!Paths.IsHash(state.ManifestSha256)) throw new UpdateException("RepairRequired", "Indice instalado invalido; use Reparar.");
        var m = Paths.At(root, $".ixterio-updater/releases/{state.ManifestSha256}.json", true);
        var s = Paths.At(root, $".ixterio-updater/releases/{state.ManifestSha256}.sig", true);
        var found = await Load(m, s);
        if (found is not null) return found;
        var tx = Paths.At(root, ".ixterio-updater/transactions", true);
        if (Directory.Exists(tx))
        {
            int examined = 0;
            foreach (var d in Directory.EnumerateDirectories(tx))
            {
                ct.ThrowIfCancellationRequested();
                // Every directory counts, including the non-GUID names skipped next, so at most
                // 1024 are looked at.
                if (++examined is > 1024) break;
                var id = Path.GetFileName(d);
                if (!Guid.TryParseExact(id, "N", out _)) continue;
                var rescued = await Load(Paths.At(root, $".ixterio-updater/transactions/{id}/manifest.json", true), Paths.At(root, $".ixterio-updater/transactions/{id}/manifest.json.sig", true));
                if (rescued is not null) return rescued;
            }
        }
        throw new UpdateException("RepairRequired", "Indice instalado indisponivel. Clique em Reparar uma vez para recria-lo.");
    }
}
