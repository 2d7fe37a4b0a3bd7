namespace IxteRio.Updater;

internal static class ClientUpdater
{
    /// <summary>
    /// The cached object a release file is copied from: its manifest Object ("objects/" + hash)
    /// inside the updater's own folder.
    /// </summary>
    internal static string Blob(string root, string sha256) =>
        Paths.At(root, $".ixterio-updater/objects/{sha256}", true);

    /// <summary>
    /// The first-install zip carries every file but the launcher and its helper, which run the
    /// update themselves.
    /// </summary>
    internal static bool InBootstrap(ReleaseFile file) => file.Kind is not ("launcher" or "helper");
}
