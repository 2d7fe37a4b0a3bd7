using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxteRio.Updater;

/// <summary>
/// A signed release listing files and helper programs. BootstrapPackage is optional and null when
/// absent.
/// </summary>
public sealed record ReleaseManifest(
	int Schema,
	string Version,
	long Sequence,
	string ClientExe,
	string HelperExe,
	List<ReleaseFile> Files,
	BootstrapPackage? BootstrapPackage = null);

sealed record InstalledState(long Sequence, string Version, string ManifestSha256);
/// <summary>
/// A null BeforeSha256 marks a file that had no earlier version. Backup names the copy kept for
/// rollback.
/// </summary>
sealed record InstallEntry(
	string Path,
	string Sha256,
	string? BeforeSha256,
	string Backup,
	bool Intent);

sealed record InstallJournal(
	string Id,
	string ManifestFile,
	string SignatureFile,
	List<InstallEntry> Entries);

/// <summary>
/// Hands the update to a helper process, which finishes replacing PendingFiles after the parent
/// process, identified by ParentPid and ParentStartTicks, exits. FullVerification defaults to true.
/// </summary>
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
