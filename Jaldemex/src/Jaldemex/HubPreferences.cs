using System.Text.Json;
using IxteRio.Launcher;

namespace Jaldemex {
    /// <summary>
    /// The hub's own choices, kept apart from each game's files; serialised with HubFiles.Json.
    /// </summary>
    internal sealed class HubPreferences {
        public string Selected { get; set; } = LauncherEdition.DefaultGame;
        public string? IxteRioRoot { get; set; }
        public string? TitanRoot { get; set; }
        public int PokemonWidth { get; set; } = 1280;
        public int PokemonHeight { get; set; } = 720;
        public ClientVideoSettings IxteRioVideo { get; set; } = ClientVideoSettings.Default;

        private static string FilePath => Path.Combine(HubFiles.Base, "preferences.json");

        /// <summary>
        /// A missing or unreadable file gives the defaults; a game of another edition falls back to
        /// this edition's.
        /// </summary>
        internal static HubPreferences Read() {
            try {
                return LauncherEdition.Normalize(JsonSerializer.Deserialize<HubPreferences>(File.ReadAllText(FilePath), HubFiles.Json) ?? new());
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {
                return new();
            }
        }

        internal void Write() {
            Directory.CreateDirectory(HubFiles.Base);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, HubFiles.Json));
        }
    }
}
