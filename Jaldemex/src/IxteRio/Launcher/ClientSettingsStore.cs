using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxteRio.Launcher;

/// <summary>
/// Settings as the store found them: the decoded values and the two files' text, on which Save
/// makes its edits.
/// </summary>
internal sealed record LoadedClientSettings(ClientVideoSettings Settings, string? Options, string? Sound);

/// <summary>
/// The client's settings in LauncherOption.if (Key:Value lines), Data/Sound/Option.ini (JSON) and
/// the registry. gameRunning refuses a save while the client runs; genuineFile tells whether a
/// client file is the one the client shipped.
/// </summary>
internal sealed class ClientSettingsStore(string root, string backupFolder, INativeClientRegistry registry, Func<bool> gameRunning, Func<string, bool> genuineFile) {
    /// <summary>
    /// The client shows its English text only with all of these in place.
    /// </summary>
    internal static readonly string[] EnglishLocaleFiles = ["Data/Local/Eng/Text.bmd", "Data/Local/Eng/Dialog.bmd", "Data/Local/Eng/Item.bmd"];

    private string OptionsPath => Path.Combine(root, "LauncherOption.if");
    private string SoundPath => Path.Combine(root, "Data", "Sound", "Option.ini");

    /// <summary>
    /// With strict, a value the files lack or hold in another form throws; otherwise it takes the
    /// default.
    /// </summary>
    internal LoadedClientSettings Load(bool strict) {
        string? options = File.Exists(OptionsPath) ? File.ReadAllText(OptionsPath, Encoding.Latin1) : null;
        string? sound = File.Exists(SoundPath) ? File.ReadAllText(SoundPath) : null;
        int Number(string key, int fallback) {
            string? line = options?.Replace("\r\n", "\n").Split('\n').FirstOrDefault(l => Key(l) == key);
            if (line is not null && int.TryParse(line[(line.IndexOf(':') + 1)..].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) return value;
            return strict ? throw new InvalidDataException("LauncherOption.if não tem um valor válido para " + key + ".") : fallback;
        }
        bool? mute;
        try { mute = sound is null ? null : JsonNode.Parse(sound)?["MasterMute"]?.GetValue<bool>(); }
        catch (Exception error) when (!strict && error is JsonException or InvalidOperationException) { mute = null; }
        NativeRegistryValue language = registry.Read().Language;
        ClientVideoSettings defaults = ClientVideoSettings.Default;
        ClientVideoSettings settings = new(
            Number("DevModeIndex", defaults.Resolution),
            Number("WindowMode", defaults.WindowMode),
            Number("Language", defaults.Language),
            !mute,
            language is { Exists: true, Value: string code } ? code == "Eng" : null);
        return new(settings, options, sound);
    }

    internal void Save(LoadedClientSettings loaded, ClientVideoSettings settings) {
        if (gameRunning()) throw new IOException("Feche o jogo antes de salvar as configurações.");
        if (settings.English == true && EnglishLocaleFiles.Select(file => Path.Combine(root, file)).Any(path => !File.Exists(path) || !genuineFile(path)))
            throw new InvalidDataException("Os arquivos em inglês do cliente estão ausentes ou alterados.");
        // Both files are copied aside before anything changes, so the player's settings survive
        // even a failed restore.
        Dictionary<string, byte[]?> originals = new[] { OptionsPath, SoundPath }.ToDictionary(path => path, path => File.Exists(path) ? File.ReadAllBytes(path) : null);
        Directory.CreateDirectory(backupFolder);
        string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N")[..8];
        foreach ((string path, byte[]? bytes) in originals)
            if (bytes is not null) File.WriteAllBytes(Path.Combine(backupFolder, stamp + "-" + Path.GetFileName(path)), bytes);
        NativeRegistrySnapshot before = registry.Read();
        try {
            File.WriteAllText(OptionsPath, Options(loaded.Options, settings), Encoding.Latin1);
            if (settings.SoundOn is bool on) {
                JsonObject sound = JsonNode.Parse(loaded.Sound ?? "{}")!.AsObject();
                sound["MasterMute"] = !on;
                Directory.CreateDirectory(Path.GetDirectoryName(SoundPath)!);
                File.WriteAllText(SoundPath, sound.ToJsonString());
            }
            registry.Write(settings);
        } catch {
            foreach ((string path, byte[]? bytes) in originals)
                if (bytes is null) File.Delete(path); else File.WriteAllBytes(path, bytes);
            registry.Restore(before);
            throw;
        }
    }

    private static string Key(string line) => line.Split(':')[0].Trim();

    /// <summary>
    /// Sets the three keys the store owns and keeps every other line, and the line ending, as it
    /// was.
    /// </summary>
    private static string Options(string? text, ClientVideoSettings settings) {
        string newline = text is null || text.Contains("\r\n") ? "\r\n" : "\n";
        List<string> lines = (text ?? "").Replace("\r\n", "\n").Split('\n').ToList();
        foreach ((string key, int value) in new[] { ("DevModeIndex", settings.Resolution), ("WindowMode", settings.WindowMode), ("Language", settings.Language) }) {
            string entry = key + ":" + value.ToString(CultureInfo.InvariantCulture);
            int index = lines.FindIndex(line => Key(line) == key);
            if (index >= 0) lines[index] = entry;
            else lines.Insert(lines[^1].Length == 0 ? lines.Count - 1 : lines.Count, entry);
        }
        return string.Join(newline, lines);
    }
}
