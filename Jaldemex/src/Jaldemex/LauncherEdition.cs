/*
 * Holds this edition's fixed identity strings and its one-game list, plus the rule that rejects
 * unlisted games and resets a stale selection to the default.
 */
namespace Jaldemex {
    internal static class LauncherEdition {
        internal static string Name => "MELNEDOR";
        internal static string ProcessName => "MELNEDOR Launcher";
        internal static string Id => "LUMENPLAY.Melnedor";
        internal static string ProfileDirectory => "MelnedorLauncher";
        internal static string DefaultGame => "pokemon";
        internal static string Version => "1.1.0";
        /// <summary>
        /// The collection expression makes a new array on every access, so callers cannot change
        /// the list.
        /// </summary>
        internal static string[] Games => ["pokemon"];

        internal static bool Allows(string game) => Games.Contains(game, StringComparer.Ordinal);

        /// <summary>
        /// Changes the given preferences in place and returns the same object; for example Selected
        /// "titan" becomes "pokemon".
        /// </summary>
        internal static HubPreferences Normalize(HubPreferences prefs) {
            if (!Allows(prefs.Selected)) prefs.Selected = DefaultGame;
            return prefs;
        }
    }
}
