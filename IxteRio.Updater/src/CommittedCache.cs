/*
 * Deletes stored blobs named by a release's file hashes, its bootstrap chunk hashes and the
 * bootstrap package hash, unless a transaction record exists under the updater directory.
 * RemoveHashes does the deletion.
 */
namespace IxteRio.Updater;

internal static partial class CommittedCache
{
    internal static void Clean(string root, ReleaseManifest release)
    {
        if (File.Exists(Paths.At(root, ".ixterio-updater/transaction.json", true))) return;
        var hashes = release.Files.Select(f => f.Sha256);
        if (release.BootstrapPackage is { } bootstrap)
            hashes = hashes.Concat(bootstrap.Chunks.Select(c => c.Sha256)).Append(bootstrap.Sha256);
        RemoveHashes(root, hashes);
    }

    internal static void RemoveHashes(string root, IEnumerable<string> hashes)
    {
        // Only well-formed hashes become file names; removal is best effort, since a leftover
        // object only wastes space.
        foreach (var hash in hashes.Where(Paths.IsHash).Distinct())
        {
            try { var blob = ClientUpdater.Blob(root, hash); if (File.Exists(blob)) File.Delete(blob); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateException) { }
        }
    }
}
