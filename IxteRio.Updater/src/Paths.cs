/*
 * Checks the install root and the relative paths that manifests supply, maps them to absolute
 * paths under the root, and refuses any path with a reparse point on it or on any existing
 * ancestor. It also computes lowercase SHA-256 hex digests and writes files by replacing them
 * through a temporary file. At runs ValidateRelative before it resolves a path, and every file
 * operation here calls CheckAncestry first. AtomicWrite records the target's metadata once, before
 * it writes anything. It compares the target against that record before each move attempt, so a
 * file changed by something else is left alone and not overwritten.
 */
using System.Security.Cryptography;
namespace IxteRio.Updater;
internal static class Paths {
    internal static string Root(string value) {
        if (string.IsNullOrWhiteSpace(value)) throw new UpdateException("InvalidRoot", "Pasta de instalacao ausente.");
        var full = Path.GetFullPath(value);
        // For a value like "C:\" the full path equals its own root, so the drive root itself is
        // rejected.
        if (full == Path.GetPathRoot(full)) throw new UpdateException("InvalidRoot", "Escolha uma pasta de instalacao, nao a raiz do disco.");
        var result = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Paths that start with two backslashes are UNC network paths, which this rejects.
        if (result.StartsWith("\\\\", StringComparison.Ordinal)) throw new UpdateException("InvalidRoot", "Instale em disco local.");
        // The ancestry check runs before and after creating the folder, so a link that shows up
        // during creation is still caught.
        CheckAncestry(result); Directory.CreateDirectory(result); CheckAncestry(result); return result;
    }
    internal static void ValidateRelative(string value, bool metadata = false) {
        // Backslash and colon are refused, so only '/' separates segments and no drive or stream
        // syntax gets through; the text must also already be in NFC form.
        if (string.IsNullOrEmpty(value) || value.Length > 2048 || value != value.Normalize(System.Text.NormalizationForm.FormC) || Path.IsPathRooted(value) || value.Contains('\\') || value.Contains(':')) throw new UpdateException("InvalidPath", "Caminho de arquivo invalido.");
        var parts = value.Split('/');
        foreach (var part in parts) {
            if (part is "" or "." or ".." || part.Length > 255 || part.EndsWith(' ') || part.EndsWith('.') || part.Any(c => c < ' ' || "<>\"|?*".Contains(c))) throw new UpdateException("InvalidPath", "Segmento de caminho invalido.");
            // Reserved names are matched on the part before the first dot, so "con.txt" yields
            // "CON" and "com1.log" yields "COM1", and both are rejected.
            var name = part.Split('.')[0].ToUpperInvariant();
            if (name is "CON" or "PRN" or "AUX" or "NUL" || (name.Length == 4 && (name.StartsWith("COM", StringComparison.Ordinal) || name.StartsWith("LPT", StringComparison.Ordinal)) && name[3] is >= '1' and <= '9')) throw new UpdateException("InvalidPath", "Nome reservado do Windows.");
        }
        // The first segment ".ixterio-updater" is reserved in any letter case unless the caller
        // passes metadata as true.
        if (!metadata && parts[0].Equals(".ixterio-updater", StringComparison.OrdinalIgnoreCase)) throw new UpdateException("InvalidPath", "Manifesto nao pode alterar metadados do atualizador.");
    }
    internal static string At(string root, string relative, bool metadata = false) {
        // The prefix check includes the trailing separator, so a root of "C:\Game" does not accept
        // a path under "C:\Games".
        ValidateRelative(relative, metadata); var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar))); if (!path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new UpdateException("InvalidPath", "Arquivo fora da instalacao."); CheckAncestry(path); return path;
    }
    /// <summary>
    /// Walks from the path up to the drive root, where GetDirectoryName returns null. Components
    /// that are missing are skipped, so a file can be checked before it exists.
    /// </summary>
    internal static void CheckAncestry(string path) { for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current)) { try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new UpdateException("ReparsePoint", "Links/reparse points nao sao permitidos."); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { } } }
    internal static void MakeParent(string path) { CheckAncestry(path); Directory.CreateDirectory(Path.GetDirectoryName(path)!); CheckAncestry(path); }
    internal static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    internal static async Task<string> HashFile(string path, CancellationToken ct) {
        CheckAncestry(path);
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.SequentialScan | FileOptions.Asynchronous);
        return Convert.ToHexString(await SHA256.HashDataAsync(input, ct)).ToLowerInvariant();
    }
    /// <summary>
    /// Accepts exactly the form produced by Hash and HashFile: 64 lowercase hex characters.
    /// </summary>
    internal static bool IsHash(string value) => value.Length == 64 && value.All(Uri.IsHexDigit) && value == value.ToLowerInvariant();
    internal static void AtomicWrite(string path, byte[] bytes) {
        // The temporary file sits in the target's own folder and gets a unique suffix.
        MakeParent(path); var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N"); CheckAncestry(temporary);
        // Copying the caller's array keeps later changes to it from altering the bytes that are
        // written and hashed.
        var data = bytes.ToArray();
        var expected = Convert.ToHexString(SHA256.HashData(data));
        // Retries only on Windows, and only for IO or access errors whose HResult has facility
        // 0x8007 and a low word of 5, 32 or 33.
        bool Retryable(Exception error) => OperatingSystem.IsWindows() && error is (IOException or UnauthorizedAccessException) && (error.HResult & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000) && (((error.HResult & 0xFFFF) is 5 or 32 or 33));
        static string HashStream(Stream stream) => Convert.ToHexString(SHA256.HashData(stream));
        var target = Metadata(path);
        // Five delays allow at most six move attempts with up to 1550 ms of sleep; the sixth
        // failure propagates.
        var delays = new[] { 50, 100, 200, 400, 800 };
        try {
            // CreateNew fails if the temporary name already exists, and Flush(true) pushes the
            // data to disk before the move.
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(data.AsSpan()); output.Flush(true); }
            for (var attempt = 0;; attempt++) {
                CheckAncestry(temporary); var current = Metadata(path);
                // If the target changed since the snapshot, the write stops and both files stay as
                // they are.
                if (current != target) throw new UpdateException("AtomicWriteConflict", "Metadados mudaram durante a gravacao; preservados.");
                using (var check = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read)) if (HashStream(check) != expected) throw new UpdateException("AtomicWriteConflict", "Temporario mudou durante a gravacao; preservado.");
                // The move overwrites only if the target existed at the snapshot; a file that
                // appears later makes the move throw.
                try { File.Move(temporary, path, target.Exists); return; }
                catch (Exception error) when (Retryable(error) && attempt < delays.Length) { if (!File.Exists(temporary)) throw; Thread.Sleep(delays[attempt]); }
            }
        } finally {
            // Deletes the temporary file only while it still holds the expected bytes; cleanup
            // errors are swallowed so the original outcome stands.
            try { CheckAncestry(temporary); if (File.Exists(temporary)) { using var check = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read); if (HashStream(check) == expected) File.Delete(temporary); } }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or UpdateException) { }
        }
    }
    internal static void WriteJson<T>(string path, T value) => AtomicWrite(path, System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json));
    /// <summary>
    /// A missing file gives Exists=false and an empty hash; a read-only file or a directory throws,
    /// and that stops AtomicWrite before it writes.
    /// </summary>
    private static (bool Exists,long Length,long Created,long Modified,string Hash) Metadata(string path) {
        CheckAncestry(path);
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (FileNotFoundException) { return (false,0,0,0,""); }
        catch (DirectoryNotFoundException) { return (false,0,0,0,""); }
        if ((attributes & (FileAttributes.ReadOnly | FileAttributes.Directory)) != 0) throw new UnauthorizedAccessException("Atomic metadata target is read-only or is a directory; preserved.");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); var info = new FileInfo(path);
        return (true,stream.Length,info.CreationTimeUtc.Ticks,info.LastWriteTimeUtc.Ticks,Convert.ToHexString(SHA256.HashData(stream)));
    }
}
