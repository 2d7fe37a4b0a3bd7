/*
 * Declares the updater's data types: an update result with optional launch evidence, progress
 * reports, a coded exception, and release entries for files and a chunked bootstrap package.
 */
namespace IxteRio.Updater;

public sealed record UpdateResult(bool Ready, string ClientExePath, string Version)
{
    /// <summary>
    /// The init accessor is internal, so only this assembly can attach evidence; otherwise it stays
    /// null.
    /// </summary>
    public VerifiedLaunchEvidence? LaunchEvidence { get; internal init; }
}

public sealed class VerifiedLaunchEvidence
{
    public string Root { get; }
    public string Version { get; }
    public string ManifestSha256 { get; }
    public string ClientExePath { get; }
    public long StartGameSize { get; }
    public string StartGameSha256 { get; }

    /// <summary>
    /// The constructor is internal, so outside code can read evidence but cannot create it.
    /// </summary>
    internal VerifiedLaunchEvidence(
        string root,
        string version,
        string manifestSha256,
        string clientExePath,
        long startGameSize,
        string startGameSha256)
    {
        Root = root;
        Version = version;
        ManifestSha256 = manifestSha256;
        ClientExePath = clientExePath;
        StartGameSize = startGameSize;
        StartGameSha256 = startGameSha256;
    }
}

public sealed record UpdateProgress(
    string Phase,
    long DownloadedBytes,
    long TotalBytes,
    int FilesComplete,
    int FilesTotal,
    string CurrentFile);

public sealed class UpdateException(string code, string message, Exception? inner = null) : Exception(message, inner)
{
    /// <summary>
    /// The code comes from the primary-constructor parameter, while the message and inner exception
    /// go to the base Exception.
    /// </summary>
    public string Code { get; } = code;
}

public sealed record ReleaseFile(
    string Path,
    long Size,
    string Sha256,
    string Object,
    string Kind = "content");

public sealed record BootstrapChunk(long Offset, long Size, string Sha256);

public sealed record BootstrapPackage(
    string Format,
    long Size,
    string Sha256,
    string Object,
    long ExpandedSize,
    int FileCount,
    List<BootstrapChunk> Chunks);
