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
    }
}
