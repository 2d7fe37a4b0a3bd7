namespace Titan.Launcher;

// One running process as seen from outside: gone already, its image path, or a path that could
// not be read.
internal sealed record NativeImageObservation(bool Exited, string? ImagePath, bool Unreadable);

internal static class InstallationUseGuard
{
    internal static bool BlocksUpdate(string root, NativeImageObservation observation)
    {
        if (observation.Exited) return false;
        // A process that cannot be identified may be the game, so it blocks.
        if (observation.ImagePath is null) return observation.Unreadable;
        // The separator keeps "Game-other" from counting as inside "Game".
        string folder = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(observation.ImagePath).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
    }
}
