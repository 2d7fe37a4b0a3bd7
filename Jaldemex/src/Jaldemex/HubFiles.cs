using System.Text.Json;

namespace Jaldemex {
    /// <summary>
    /// The launcher's own files: its profile folder, log, JSON settings and the resources built
    /// into the program.
    /// </summary>
    internal static class HubFiles {
        /// <summary>
        /// A test run with JALDEMEX_TEST_PROFILE keeps everything in that folder, so it never
        /// touches the player's profile.
        /// </summary>
        internal static string Base =>
            Program.TestMode && Environment.GetEnvironmentVariable("JALDEMEX_TEST_PROFILE") is { } test && !string.IsNullOrWhiteSpace(test)
                ? Path.GetFullPath(test)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LauncherEdition.ProfileDirectory);

        internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

        internal static void Log(Exception error) {
            Directory.CreateDirectory(Base);
            File.AppendAllText(Path.Combine(Base, "launcher.log"), $"{DateTime.Now:O} {error}{Environment.NewLine}");
        }

        internal static string Resource(string name) {
            using var stream = typeof(HubFiles).Assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException("Recurso ausente: " + name);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
    }
}
