using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace Titan.Launcher;

internal static class Installer
{
    internal static void ValidateEntry(string name, string rootPrefix)
    {
        // Every entry must lie under the package's own folder, and no segment may climb out of it
        // or name a drive.
        if (!name.StartsWith(rootPrefix, StringComparison.Ordinal) || Path.IsPathRooted(name) ||
            name.Substring(rootPrefix.Length).Split('/', '\\').Any(part => part is "." or ".." || part.Contains(':')))
            throw new InvalidDataException("O pacote contém um caminho inseguro: " + name);
    }

    internal static void ValidateRoot(string root)
    {
        // Only a full local path to a folder below a drive's root is accepted, and never a
        // redirected one.
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathRooted(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
            throw new InvalidDataException("Escolha uma pasta de instalação local.");
        string full = Path.GetFullPath(root);
        if (full == Path.GetPathRoot(full)) throw new InvalidDataException("Escolha uma pasta de instalação, não a raiz do disco.");
        if (Directory.Exists(full) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("A pasta de instalação foi redirecionada.");
    }

    internal static void EnsureRoot(string root)
    {
        ValidateRoot(root);
        Directory.CreateDirectory(root);
    }

    internal static Installed? ReadInstalled(string root)
    {
        // What the last install recorded about this folder.
        string path = Path.Combine(root, "installed.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<Installed>(File.ReadAllBytes(path)) : null;
    }

    internal static bool IsGameRunning(string root)
    {
        // Only processes named like one of this folder's programs are looked at; their image path
        // then tells this copy of the game from another one.
        HashSet<string> names = new(Directory.Exists(root) ? Directory.EnumerateFiles(root, "*.exe").Select(Path.GetFileNameWithoutExtension) : [], StringComparer.OrdinalIgnoreCase);
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                if (!names.Contains(process.ProcessName)) continue;
                NativeImageObservation observation;
                try { observation = new(false, process.MainModule?.FileName, false); }
                catch (InvalidOperationException) { observation = new(true, null, false); }
                catch (Win32Exception) { observation = new(false, null, true); }
                if (InstallationUseGuard.BlocksUpdate(root, observation)) return true;
            }
        }
        return false;
    }
}
