/*
 * Installs selected files of a signed release into an installation root as a journaled
 * transaction, and undoes an unfinished one either at once on failure or later through recovery.
 * Install verifies the signature, stores manifest and signature in a per-transaction folder,
 * hashes the current targets, writes an intent cursor and then the journal, and replaces files one
 * by one from cached blobs, advancing the cursor before each move. Rollback walks the entries
 * backwards, restoring backups or deleting created files up to the intent count, and Recover runs
 * it from a journal left on disk. VerifyAll checks a finished installation and CommitState records
 * what was installed.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxteRio.Updater;

/// <summary>
/// Signed description of a release; Files is the set Install's selection must come from and the
/// upper bound on how many entries Rollback accepts.
/// </summary>
public sealed record ReleaseManifest(
	int Schema,
	string Version,
	long Sequence,
	string ClientExe,
	string HelperExe,
	List<ReleaseFile> Files,
	BootstrapPackage? BootstrapPackage = null);

/// <summary>
/// Written to state.json by CommitState.
/// </summary>
sealed record InstalledState(long Sequence, string Version, string ManifestSha256);
/// <summary>
/// One journal record per selected file; BeforeSha256 null means there was no earlier file to back
/// up, Backup is relative to the updater metadata folder, and Intent is read only for journals
/// without the v2 prefix (Install always writes false).
/// </summary>
sealed record InstallEntry(
	string Path,
	string Sha256,
	string? BeforeSha256,
	string Backup,
	bool Intent);

/// <summary>
/// Persisted as transaction.json; while that file exists a transaction is unfinished, which is what
/// Recover looks for.
/// </summary>
sealed record InstallJournal(
	string Id,
	string ManifestFile,
	string SignatureFile,
	List<InstallEntry> Entries);

sealed record HelperPlan(
	string Id,
	string InstallationRoot,
	string ManifestFile,
	string SignatureFile,
	string ManifestSha256,
	string TrustRootSha256,
	int ParentPid,
	long ParentStartTicks,
	string ParentPath,
	string LauncherPath,
	List<string> PendingFiles,
	bool FullVerification = true);

internal static class Installer
{
    /// <summary>
    /// Marks journals whose progress is tracked by the intent.json cursor instead of per-entry
    /// Intent flags.
    /// </summary>
    private const string V2Prefix = "v2-";

    /// <summary>
    /// Strips the optional prefix and requires the rest to be a GUID in "N" form (32 hex digits, no
    /// hyphens), so the id can be spliced into metadata paths; "v2-" plus 32 hex digits gives v2
    /// true and returns the 32 digits.
    /// </summary>
    private static string TransactionId(InstallJournal journal, out bool v2)
    {
        if (journal.Id is null)
            throw new UpdateException("InvalidRecovery", "Identificador de transacao ausente.");
        v2 = journal.Id.StartsWith(V2Prefix, StringComparison.Ordinal);
        var raw = v2 ? journal.Id[V2Prefix.Length..] : journal.Id;
        if (!Guid.TryParseExact(raw, "N", out _))
            throw new UpdateException("InvalidRecovery", "Identificador de transacao invalido.");
        return raw;
    }

    /// <summary>
    /// The journal's paths must equal the ones derived from the id, so an edited journal cannot
    /// point recovery at some other manifest.
    /// </summary>
    private static void ValidateHeader(string root, InstallJournal journal, string id)
    {
        var expected = Meta(root, $"transactions/{id}/manifest.json");
        if (journal.ManifestFile != expected || journal.SignatureFile != expected + ".sig")
            throw new UpdateException("InvalidRecovery", "Paths da transacao invalidos.");
    }

    /// <summary>
    /// A missing cursor means no file was about to be moved, so nothing is undone. The cursor is
    /// tied to this journal by id and by the hash of transaction.json, and its count must lie
    /// between 0 and the entry count.
    /// </summary>
    private static async Task<int> ReadIntentCount(
        string root,
        InstallJournal journal,
        string id,
        CancellationToken ct)
    {
        var cursorPath = Meta(root, $"transactions/{id}/intent.json");
        if (!File.Exists(cursorPath))
            return 0;
        var cursor = Wire.Read<IntentCursor>(await File.ReadAllBytesAsync(cursorPath, ct));
        var journalHash = await Paths.HashFile(
            Meta(root, "transaction.json"),
            ct);
        if (cursor.TransactionId != id ||
            cursor.JournalSha256 != journalHash ||
            cursor.IntentCount < 0 ||
            cursor.IntentCount > journal.Entries.Count)
            throw new UpdateException("InvalidRecovery", "Intent cursor invalido.");
        return cursor.IntentCount;
    }

    private static string Meta(string root, string value) =>
        Paths.At(root, $".ixterio-updater/{value}", true);

    /// <summary>
    /// Each step is ordered so Rollback can always tell which files were touched: verify, write
    /// manifest, prepare entries, write cursor then journal, then per file stage, back up, advance
    /// the cursor and move.
    /// </summary>
    internal static async Task Install(
        string root,
        ReleaseManifest release,
        byte[] manifestBytes,
        byte[] signatureBytes,
        string publicKey,
        IReadOnlyList<ReleaseFile> files,
        CancellationToken ct,
        Action<string, int, int, string?>? progress = null)
    {
        // Verification comes first so nothing is written for an unsigned manifest.
        Signature.Verify(manifestBytes, signatureBytes, publicKey);
        var id = Guid.NewGuid().ToString("N");
        var tx = $"transactions/{id}/";
        var manifestPath = Meta(root, tx + "manifest.json");
        var signaturePath = Meta(root, tx + "manifest.json.sig");
        var journalPath = Meta(root, "transaction.json");
        Paths.AtomicWrite(manifestPath, manifestBytes);
        Paths.AtomicWrite(signaturePath, signatureBytes);

        // Copied so the index i lines up with entries even if the caller's list changes during the
        // awaits.
        files = [.. files];
        var signedFiles = new HashSet<ReleaseFile>(release.Files);
        var selectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var entries = new List<InstallEntry>();
        progress?.Invoke("PreparingInstall", 0, files.Count, null);
        foreach (var file in files)
        {
            // Each file must equal a signed record under ReleaseFile equality, and paths are
            // unique ignoring case, so "a.dll" and "A.dll" together are rejected.
            if (!signedFiles.Contains(file) || !selectedNames.Add(file.Path))
                throw new UpdateException("InvalidInstall", "Arquivo nao pertence ao manifesto assinado.");
            var target = Paths.At(root, file.Path);
            var backup = $"{tx}backup/{entries.Count}.bin";
            // Preference files get no before-hash: they are only seeded when absent and are never
            // backed up or overwritten.
            var before = !Preferences.Is(file) && File.Exists(target)
                ? await Paths.HashFile(target, ct)
                : null;
            entries.Add(new InstallEntry(file.Path, file.Sha256, before, backup, false));
            progress?.Invoke("PreparingInstall", entries.Count, files.Count, file.Path);
        }
        var journal = new InstallJournal(V2Prefix + id, manifestPath, signaturePath, entries);
        var journalBytes = JsonSerializer.SerializeToUtf8Bytes(journal, Wire.Json);
        var cursorPath = Meta(root, tx + "intent.json");
        // The cursor carries the hash of the journal bytes about to be written, so ReadIntentCount
        // can match the two; a crash before the journal lands leaves no journal and Recover does
        // nothing.
        var cursor = new IntentCursor(id, Paths.Hash(journalBytes), 0);
        Paths.WriteJson(cursorPath, cursor);
        Paths.AtomicWrite(journalPath, journalBytes);

        try
        {
            progress?.Invoke("Installing", 0, files.Count, null);
            for (var i = 0; i < files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var file = files[i];
                var entry = entries[i];
                var target = Paths.At(root, file.Path);
                var blob = ClientUpdater.Blob(root, file.Sha256);
                var backup = Meta(root, entry.Backup);
                var payload = Meta(root, $"{tx}payload/{i}.tmp");
                // An existing preference file is kept as is and counted as done.
                if (Preferences.Is(file) && File.Exists(target))
                {
                    progress?.Invoke("Installing", i + 1, files.Count, file.Path);
                    continue;
                }

                // CreateNew makes a leftover payload at the same index an error; content is
                // checked against size and hash while copying, and Flush(true) puts it on disk
                // before the target is touched.
                Paths.MakeParent(payload);
                await using (var output = new FileStream(
                    payload,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    128 * 1024,
                    FileOptions.Asynchronous))
                {
                    await CopyChecked(blob, output, file.Size, file.Sha256, ct);
                    await output.FlushAsync(ct);
                    output.Flush(true);
                }

                // The target must still match the hash taken during preparation; the backup is
                // flushed and re-hashed before anything is replaced.
                if (entry.BeforeSha256 is not null)
                {
                    if (await Paths.HashFile(target, ct) != entry.BeforeSha256)
                        throw new UpdateException("TargetChanged", "Arquivo local mudou durante a atualizacao.");
                    Paths.MakeParent(backup);
                    File.Copy(target, backup);
                    using (var output = new FileStream(backup, FileMode.Open, FileAccess.Write, FileShare.None))
                        output.Flush(true);
                    if (await Paths.HashFile(backup, ct) != entry.BeforeSha256)
                        throw new UpdateException("BackupCorrupt", "Backup nao confere.");
                }
                else if (!Preferences.Is(file) && File.Exists(target))
                {
                    // The target was absent at preparation, so Rollback would delete it; a file
                    // appearing now aborts instead.
                    throw new UpdateException("TargetChanged", "Novo arquivo apareceu no destino.");
                }

                // Advanced before the move, so a crash mid-move still covers entry i; with i = 2
                // the count becomes 3 and entries 0 to 2 are undone. Rollback's hash checks leave
                // an unmoved entry alone or restore it to the same content.
                Paths.WriteJson(cursorPath, cursor with { IntentCount = i + 1 });
                ct.ThrowIfCancellationRequested();
                Paths.MakeParent(target);
                Paths.CheckAncestry(payload);
                // Moved without overwrite; an IOException while the target exists means another
                // process seeded it first, and that copy is kept.
                if (Preferences.Is(file))
                {
                    // Concurrent first launches may seed first; keep the winner.
                    try
                    {
                        File.Move(payload, target);
                    }
                    catch (IOException)
                    when (File.Exists(Paths.At(root, file.Path)))
                    {
                    }
                    if (!File.Exists(Paths.At(root, file.Path)))
                        throw new UpdateException("InstallCorrupt", "Preferencia desapareceu apos seed.");
                }
                else
                {
                    File.Move(payload, target, true);
                }
                progress?.Invoke("Installing", i + 1, files.Count, file.Path);
            }

            // Deleting the journal is the commit point; later cleanup failures no longer trigger a
            // rollback.
            ct.ThrowIfCancellationRequested();
            Paths.CheckAncestry(journalPath);
            File.Delete(journalPath);
        }
        catch
        {
            // Runs with CancellationToken.None so a cancelled install is still fully undone; the
            // original exception is rethrown unless Rollback itself throws.
            await Rollback(root, journal, release, CancellationToken.None);
            throw;
        }

        // Cleanup is best effort through TryRemove.
        foreach (var entry in entries)
            TryRemove(Meta(root, entry.Backup));
        for (var i = 0; i < entries.Count; i++)
            TryRemove(Meta(root, $"{tx}payload/{i}.tmp"));
        TryRemove(cursorPath);
        TryRemove(manifestPath);
        TryRemove(signaturePath);
    }

    /// <summary>
    /// Bytes reach target before the hash is known, so target may hold data even when this throws.
    /// </summary>
    internal static async Task CopyChecked(
        string source,
        Stream target,
        long size,
        string sha256,
        CancellationToken ct)
    {
        Paths.CheckAncestry(source);
        await using var input = new FileStream(
            source,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            128 * 1024,
            FileOptions.Asynchronous);
        // Length is checked up front and again while reading, in case the file grows.
        if (input.Length != size)
            throw new UpdateException("CacheCorrupt", "Objeto em cache esta incompleto.");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[128 * 1024];
        long copied = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) != 0)
        {
            // checked raises OverflowException instead of wrapping.
            copied = checked(copied + read);
            if (copied > size)
                throw new UpdateException("CacheCorrupt", "Objeto em cache excede o tamanho esperado.");
            hash.AppendData(buffer, 0, read);
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
        }
        // The comparison is against lowercase hex, so sha256 must be lowercase.
        if (copied != size || Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != sha256)
            throw new UpdateException("CacheCorrupt", "Objeto em cache foi alterado.");
    }

    /// <summary>
    /// No journal means nothing to undo. The manifest is re-verified from disk so rollback
    /// decisions rest on signed data; an interrupted transaction is always rolled back, never
    /// completed.
    /// </summary>
    internal static async Task Recover(string root, string publicKey, CancellationToken ct)
    {
        var journalPath = Meta(root, "transaction.json");
        if (!File.Exists(journalPath))
            return;
        var bytes = await File.ReadAllBytesAsync(journalPath, ct);
        var journal = Wire.Read<InstallJournal>(bytes);
        var id = TransactionId(journal, out _);
        ValidateHeader(root, journal, id);
        var manifestBytes = await File.ReadAllBytesAsync(journal.ManifestFile, ct);
        var signatureBytes = await File.ReadAllBytesAsync(journal.SignatureFile, ct);
        var release = Signature.Verify(manifestBytes, signatureBytes, publicKey);
        await Rollback(root, journal, release, ct);
    }

    /// <summary>
    /// Every entry is validated against the signed manifest before any file changes, then entries
    /// are undone in reverse order.
    /// </summary>
    private static async Task Rollback(
        string root,
        InstallJournal journal,
        ReleaseManifest release,
        CancellationToken ct)
    {
        var id = TransactionId(journal, out var v2);
        ValidateHeader(root, journal, id);
        if (journal.Entries is null || journal.Entries.Count > release.Files.Count)
            throw new UpdateException("InvalidRecovery", "Quantidade de entradas invalida.");
        var signedFiles = release.Files.ToDictionary(f => f.Path, StringComparer.Ordinal);
        var selectedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < journal.Entries.Count; i++)
        {
            var entry = journal.Entries[i];
            // Rejects unsigned paths, hash mismatches, duplicate paths, backup names not of the
            // form Install writes, malformed before-hashes, a before-hash on a preference file,
            // and Intent flags in a v2 journal.
            if (!signedFiles.TryGetValue(entry.Path, out var signed) ||
                signed.Sha256 != entry.Sha256 ||
                !selectedNames.Add(entry.Path) ||
                entry.Backup != $"transactions/{id}/backup/{i}.bin" ||
                entry.BeforeSha256 is not null && !Paths.IsHash(entry.BeforeSha256) ||
                Preferences.Is(signed) && entry.BeforeSha256 is not null ||
                v2 && entry.Intent)
                throw new UpdateException("InvalidRecovery", "Entrada de recovery nao pertence ao plano/manifesto.");
            // Result unused; Paths.At is run on every entry path before any file is changed.
            Paths.At(root, entry.Path);
        }
        var intentCount = v2 ? await ReadIntentCount(root, journal, id, ct) : 0;
        for (var i = journal.Entries.Count - 1; i >= 0; i--)
        {
            var entry = journal.Entries[i];
            if (Preferences.Is(signedFiles[entry.Path]))
                continue;
            // Entries at or past the intent count were never moved and are skipped.
            if (v2 ? i >= intentCount : !entry.Intent)
                continue;
            var target = Paths.At(root, entry.Path);
            var current = File.Exists(target) ? await Paths.HashFile(target, ct) : null;
            // Content that is neither the new nor the old version came from outside the
            // transaction and is left for review.
            if (current is not null && current != entry.Sha256 && current != entry.BeforeSha256)
                throw new UpdateException("RecoveryConflict", "Arquivo mudou fora da transacao; preservado para revisao.");
            // A file that did not exist before is deleted only if it holds the new content.
            if (entry.BeforeSha256 is null)
            {
                if (current == entry.Sha256)
                {
                    Paths.CheckAncestry(target);
                    File.Delete(target);
                }
                continue;
            }
            var backup = Meta(root, entry.Backup);
            if (await Paths.HashFile(backup, ct) != entry.BeforeSha256)
                throw new UpdateException("RecoveryConflict", "Backup original nao confere.");
            // Restoring goes through a staged copy so the backup stays intact and the target is
            // replaced by a single move, then re-hashed.
            var staged = Meta(root, $"transactions/{id}/restore-{i}.tmp");
            Paths.MakeParent(staged);
            File.Copy(backup, staged, true);
            Paths.MakeParent(target);
            File.Move(staged, target, true);
            if (await Paths.HashFile(target, ct) != entry.BeforeSha256)
                throw new UpdateException("RecoveryConflict", "Restauracao nao confere.");
        }
        // Deleted only after every entry is handled; any exception above leaves the journal for a
        // later Recover.
        var journalPath = Meta(root, "transaction.json");
        Paths.CheckAncestry(journalPath);
        File.Delete(journalPath);
    }

    /// <summary>
    /// Preference files only need to exist; others are checked by size first, then by hash, and any
    /// failure reports the path.
    /// </summary>
    internal static async Task VerifyAll(
        string root,
        ReleaseManifest release,
        CancellationToken ct,
        Action<int, int, string?>? progress = null)
    {
        var done = 0;
        progress?.Invoke(0, release.Files.Count, null);
        foreach (var file in release.Files)
        {
            var path = Paths.At(root, file.Path);
            if (!File.Exists(path) ||
                !Preferences.Is(file) &&
                (new FileInfo(path).Length != file.Size ||
                await Paths.HashFile(path, ct) != file.Sha256))
                throw new UpdateException("NotReady", $"Instalacao ainda nao esta completa: {file.Path}");
            progress?.Invoke(++done, release.Files.Count, file.Path);
        }
        if (!File.Exists(Paths.At(root, release.ClientExe)))
            throw new UpdateException("NotReady", "StartGame.exe ausente.");
    }

    /// <summary>
    /// Swallows only IO, access and UpdateException errors, so cleanup never fails an install that
    /// already committed.
    /// </summary>
    private static void TryRemove(string path)
    {
        try { Paths.CheckAncestry(path); if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateException) { }
    }

    /// <summary>
    /// Overwrites state.json; manifestHash comes from the caller.
    /// </summary>
    internal static void CommitState(string root, ReleaseManifest release, string manifestHash) =>
        Paths.WriteJson(
            Meta(root, "state.json"),
            new InstalledState(release.Sequence, release.Version, manifestHash));

    /// <summary>
    /// JsonRequired makes System.Text.Json reject a cursor without IntentCount instead of
    /// defaulting it to 0.
    /// </summary>
    private sealed record IntentCursor(
        string TransactionId,
        string JournalSha256,
        [property: JsonRequired] int IntentCount);
}
