using System.Text.Json;

namespace Titan.Launcher;

// One line of the version feed.
internal sealed record Release
{
    /// <summary>
    /// Read from the feed by System.Text.Json; a property absent from the entry keeps its default,
    /// 0 for numbers and an empty string for text, never null.
    /// </summary>
    public int    Schema        { get; init; }
    public string Product       { get; init; } = "";
    public int    Sequence      { get; init; }
    public string Version       { get; init; } = "";
    public string ZipUrl        { get; init; } = "";
    /// <summary>
    /// Size of the zip in bytes, while UnpackedBytes counts the extracted contents, so the two
    /// differ.
    /// </summary>
    public long   ZipBytes      { get; init; }
    public string Sha256        { get; init; } = "";
    public long   UnpackedBytes { get; init; }
    public int    FileCount     { get; init; }
    public string RootPrefix    { get; init; } = "";
    public string MainSha256    { get; init; } = "";
}

// What this machine has installed, hashes and all.
internal sealed record Installed(
    string Product,
    int    Sequence,
    string Version,
    string PackageSha256,   // sha256 of the feed zip it came from
    string MainSha256);     // sha256 of the main executable as unpacked
