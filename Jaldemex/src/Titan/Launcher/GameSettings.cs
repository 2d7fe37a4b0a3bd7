/*
 * Reads and writes the MU client's display and sound preferences across three stores: a JSON
 * profile in the install root, the client's IxteRio.in INI, and DWORD values under the current
 * user's registry. Read starts from built-in defaults, layers the saved profile over them, then
 * overlays INI options and registry window values, keeping each within its allowed range. Save
 * validates and takes an exclusive lock file. When the game is installed it backs up the INI and
 * registry snapshot, then writes the INI, the registry and the profile, restoring the originals if
 * any step throws. ApplyPending replays a stored profile through Save.
 */
namespace Titan.Launcher;

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Constructor defaults serve as Read's fallbacks; Validate enforces the ranges, and the bool
/// fields are unchecked.
/// </summary>
internal sealed record GamePreferences(
    int Width = 1280, int Height = 720, int WindowMode = 0,
    string Language = "POR", int FpsIndex = 0, int Quality = 2, int Music = 4, int Effects = 5,
    bool VSync = false, bool ShowFps = true, bool MuteInBackground = true, bool EnhancedGraphics = false);

/// <summary>
/// Registry-backed window store: Capture takes a snapshot that Write can later restore exactly.
/// </summary>
internal sealed class NativeWindowPreferences : IWindowPreferences
{
    internal const string Subkey = @"Software\Webzen\Mu\Config";
    /// <summary>
    /// Capture reads every name in this list, and Write rejects any name outside it.
    /// </summary>
    private static readonly string[] Keys = ["WindowMode", "Borderless", "Resolution", "CustomWidth", "CustomHeight", "SoundOnOff", "MusicOnOff", "VolumeLevel", "SoundVolume"];

    public Dictionary<string, int?> Capture()
    {
        using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Subkey);
        Dictionary<string, int?> captured = [];
        foreach (string name in Keys)
        {
            // When the subkey is missing, key is null and every entry is captured as null.
            object? value = key?.GetValue(name);
            // A value of another registry type, such as a string, aborts the capture instead of
            // being overwritten later.
            if (value is not null and not int) throw new InvalidDataException("Uma preferência de tela do MU tem formato incompatível; ela foi preservada.");
            // A null entry means the value was absent, so writing the snapshot back deletes it
            // again.
            captured[name] = value is int number ? number : null;
        }
        return captured;
    }

    public void Write(IReadOnlyDictionary<string, int?> values)
    {
        using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Subkey, true)!;
        foreach ((string name, int? value) in values)
        {
            // The check runs inside the loop, so entries written before an unknown name stay
            // written.
            if (!Keys.Contains(name)) throw new InvalidDataException("Preferência de tela desconhecida.");
            // DeleteValue with false does not throw when the value is already absent.
            if (value is int number) key.SetValue(name, number, Microsoft.Win32.RegistryValueKind.DWord);
            else key.DeleteValue(name, false);
        }
    }
}

// Exact-key editor for IxteRio.in that preserves unrelated lines and comments.
internal sealed class IniDocument
{
    private readonly List<string> lines;
    private readonly string newline;

    internal IniDocument(byte[] raw)
    {
        // Latin1 maps each byte to one char and back, so bytes outside the edited keys round-trip
        // unchanged.
        string text = Encoding.Latin1.GetString(raw);
        // One CRLF anywhere makes every line end in CRLF on output; otherwise LF is used.
        newline = text.Contains("\r\n") ? "\r\n" : "\n";
        // Split keeps a trailing empty element, so a final newline survives Bytes.
        lines = text.Replace("\r\n", "\n").Split('\n').ToList();
    }

    internal string? Get(string section, string key)
    {
        // Lines before any header belong to the "" section.
        string current = "";
        string? value = null;
        // The last match wins, and repeated sections with the same name are searched as one.
        foreach (string line in lines)
        {
            string? head = Section(line);
            if (head is not null) current = head;
            else if (current.Equals(section, StringComparison.OrdinalIgnoreCase) &&
                     Pair(line) is KeyValuePair<string, string> pair && pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
                value = new Regex("[;]|//").Split(pair.Value, 2)[0].Trim();
        }
        return value;
    }

    private static string? Section(string line)
    {
        // Text after the closing bracket is ignored, so "[Options] ; x" still names Options.
        Match match = Regex.Match(line, @"^\s*\[([^]\r\n]+)\]");
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }

    private static KeyValuePair<string, string>? Pair(string line)
    {
        if (line.TrimStart().StartsWith(';') || line.TrimStart().StartsWith('#')) return null;
        int colon = line.IndexOf('=');
        // An index of 0 or less means no '=' or an empty key. The value is kept raw, and Get trims
        // it after cutting an inline comment.
        return colon <= 0 ? null : new KeyValuePair<string, string>(line[..colon].Trim(), line[(colon + 1)..]);
    }

    internal void Set(string section, string key, string value)
    {
        // Restricting values to letters, digits, dot, space and hyphen keeps newlines and comment
        // markers out of the file.
        if (!Regex.IsMatch(value, "^[A-Za-z0-9. -]+$")) throw new InvalidDataException("Valor de configuração inválido.");
        string current = "";
        // Index of the header that follows the first matching section, where a missing key is
        // inserted so it lands at that block's end.
        int sectionInsert = -1;
        bool replaced = false;
        for (int i = 0; i < lines.Count; i++)
        {
            string? head = Section(lines[i]);
            if (head is not null)
            {
                if (current.Equals(section, StringComparison.OrdinalIgnoreCase) && sectionInsert < 0) sectionInsert = i;
                current = head;
                continue;
            }
            if (!current.Equals(section, StringComparison.OrdinalIgnoreCase)) continue;
            // Every matching key in the section is rewritten, including duplicates.
            if (Pair(lines[i]) is not KeyValuePair<string, string> pair || !pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            int equals = lines[i].IndexOf('=');
            // An inline comment is kept: "FpsLimit=2 ; cap" set to "3" becomes "FpsLimit=3 ; cap".
            Match comment = Regex.Match(lines[i][(equals + 1)..], @"\s*(;|//).*$");
            lines[i] = lines[i][..(equals + 1)] + value + (comment.Success ? comment.Value : "");
            replaced = true;
        }
        if (replaced) return;
        // When the file ends inside the target section, the new key goes after the last line.
        if (current.Equals(section, StringComparison.OrdinalIgnoreCase)) sectionInsert = lines.Count;
        // With no such section, a new header and the key are appended at the end.
        if (sectionInsert < 0) { lines.Add("[" + section + "]"); lines.Add(key + "=" + value); return; }
        lines.Insert(sectionInsert, key + "=" + value);
    }

    internal byte[] Bytes() => Encoding.Latin1.GetBytes(string.Join(newline, lines));
}

internal static class GameSettings
{
    internal const string ProfileFile = "preferences.json";
    internal static readonly int[] Fps = [60, 120, 144, 240];
    internal static readonly string[] Languages = ["POR", "ENG", "SPN", "CHS", "THA"];

    internal static void Validate(GamePreferences p)
    {
        // Each field's bounds match the clamps Read applies when loading INI and registry values.
        if (p.Width is < 640 or > 3840 || p.Height is < 480 or > 2160 ||
            p.WindowMode is < 0 or > 2 || !Languages.Contains(p.Language) ||
            p.FpsIndex is < 0 or > 3 || p.Quality is < 0 or > 3 || p.Music is < 0 or > 10 || p.Effects is < 0 or > 10)
            throw new InvalidDataException("Uma opção está fora dos limites aceitos pelo cliente.");
    }

    private static string FilePath(string root)
    {
        // Returns the INI path even when the file does not exist yet; callers check existence.
        Installer.ValidateRoot(root);
        string client = Path.Combine(root, "Client");
        // A redirected client folder or IxteRio.in is refused, as is an INI over 1 MiB.
        if (Directory.Exists(client) && (File.GetAttributes(client) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("A pasta do cliente foi redirecionada.");
        string path = Path.Combine(client, "IxteRio.in");
        if (File.Exists(path) && ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0 || new FileInfo(path).Length > 1024 * 1024))
            throw new InvalidDataException("Arquivo de preferências não reconhecido.");
        return path;
    }

    internal static GamePreferences Read(string root, IWindowPreferences windows)
    {
        // FilePath runs first, so a redirected client folder fails Read even when only a profile
        // exists.
        string path = FilePath(root);
        GamePreferences defaults = new();
        string appPath = Path.Combine(root, ProfileFile);
        if (File.Exists(appPath))
        {
            if ((File.GetAttributes(appPath) & FileAttributes.ReparsePoint) != 0 || new FileInfo(appPath).Length > 16 * 1024) throw new InvalidDataException("Perfil de preferências não reconhecido.");
            // A JSON literal null falls back to defaults, and properties missing from the JSON
            // take the record's constructor defaults.
            defaults = JsonSerializer.Deserialize<GamePreferences>(File.ReadAllBytes(appPath)) ?? defaults;
            Validate(defaults);
        }
        // Without IxteRio.in or an installation record, only the saved profile or the built-in
        // defaults are returned.
        if (!File.Exists(path) || Installer.ReadInstalled(root) is null) return defaults;
        IniDocument ini = new(File.ReadAllBytes(path));
        // An unparsable or out-of-range entry yields the fallback: FpsLimit=7 keeps the profile's
        // FpsIndex.
        int Number(string section, string key, int fallback, int low, int high) =>
            int.TryParse(ini.Get(section, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value >= low && value <= high ? value : fallback;
        string native = ini.Get("Language", "Selected") ?? defaults.Language;
        // Capture throws on a non-DWORD value, which aborts the whole Read.
        Dictionary<string, int?> window = windows.Capture();
        int width = window.GetValueOrDefault("CustomWidth") is int storedWidth ? storedWidth : defaults.Width;
        int height = window.GetValueOrDefault("CustomHeight") is int storedHeight ? storedHeight : defaults.Height;
        // Inverse of Save's mapping. Registry WindowMode 0 gives 1, a nonzero WindowMode with
        // Borderless 1 gives 2, and otherwise 0. Mode 2 is saved as WindowMode=1 and Borderless=1,
        // which reads back as 2.
        int mode = window.GetValueOrDefault("WindowMode") is not int storedMode ? defaults.WindowMode : storedMode == 0 ? 1 : window.GetValueOrDefault("Borderless") == 1 ? 2 : 0;
        defaults = defaults with
        {
            Width = width is >= 640 and <= 3840 ? width : defaults.Width,
            Height = height is >= 480 and <= 2160 ? height : defaults.Height,
            WindowMode = mode,
            Language = Languages.Contains(native) ? native : defaults.Language,
            FpsIndex = Number("Options", "FpsLimit", defaults.FpsIndex, 0, 3),
            Quality = Number("Options", "QualityPreset", defaults.Quality, 0, 3),
            Music = Number("Options", "MusicVolume", defaults.Music, 0, 10),
            Effects = Number("Options", "EffectVolume", defaults.Effects, 0, 10),
            VSync = Number("Options", "VSync", defaults.VSync ? 1 : 0, 0, 1) == 1,
            ShowFps = Number("Options", "DisplayFPS", defaults.ShowFps ? 1 : 0, 0, 1) == 1,
            MuteInBackground = Number("Options", "MuteOutOfFocus", defaults.MuteInBackground ? 1 : 0, 0, 1) == 1,
            EnhancedGraphics = Number("Options", "EnhancedGraphics", defaults.EnhancedGraphics ? 1 : 0, 0, 1) == 1
        };
        // The INI language may be absent from Languages; that case was already replaced above, so
        // this normally passes.
        Validate(defaults);
        return defaults;
    }

    /// <summary>
    /// Transforms bytes to bytes without touching disk. Width and height go only to the registry,
    /// not the INI.
    /// </summary>
    internal static byte[] Configure(byte[] original, GamePreferences p)
    {
        Validate(p);
        IniDocument ini = new(original);
        // InvariantCulture keeps numbers culture-independent, and bools are passed as 1 or 0 so
        // they are written as digits.
        void Set(string section, string key, object value) => ini.Set(section, key, Convert.ToString(value, CultureInfo.InvariantCulture)!);
        Set("Language", "Selected", p.Language);
        Set("Options", "WindowDisplayMode", p.WindowMode);
        // These two keys are forced regardless of preferences; Resolution 25 matches the registry
        // value written in Save.
        Set("FontConfig", "Resolution", 25);
        Set("Options", "NativeResolution", 0);
        Set("Options", "FpsLimit", p.FpsIndex);
        Set("Options", "QualityPreset", p.Quality);
        Set("Options", "MusicVolume", p.Music);
        Set("Options", "EffectVolume", p.Effects);
        Set("Options", "VSync", p.VSync ? 1 : 0);
        Set("Options", "DisplayFPS", p.ShowFps ? 1 : 0);
        Set("Options", "MuteOutOfFocus", p.MuteInBackground ? 1 : 0);
        Set("Options", "EnhancedGraphics", p.EnhancedGraphics ? 1 : 0);
        return ini.Bytes();
    }

    /// <summary>
    /// runningOverride lets a caller supply the running-game result instead of querying it.
    /// </summary>
    internal static void Save(string root, GamePreferences p, IWindowPreferences windows, bool? runningOverride = null)
    {
        Validate(p);
        Installer.EnsureRoot(root);
        string path = FilePath(root);
        using FileStream operationLock = new(Path.Combine(root, ".titan.install.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // The check runs after the lock is held, so another holder of the lock file cannot
        // interleave with this save.
        if (runningOverride ?? Installer.IsGameRunning(root)) throw new IOException("Feche o TITAN antes de salvar as configurações.");
        // Without an installation record, only the JSON profile is written, and the INI and
        // registry are left alone.
        bool installed = Installer.ReadInstalled(root) is not null;
        if (installed && !File.Exists(path)) throw new InvalidDataException("O arquivo IxteRio.in está ausente. Atualize a instalação antes de salvar.");
        string appPath = Path.Combine(root, ProfileFile);
        if (File.Exists(appPath) && (File.GetAttributes(appPath) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Perfil de preferências redirecionado.");
        // Snapshots taken before any write feed both the backup files and the rollback.
        byte[]? originalNative = installed ? File.ReadAllBytes(path) : null;
        byte[]? originalApp = File.Exists(appPath) ? File.ReadAllBytes(appPath) : null;
        Dictionary<string, int?> originalWindow = installed ? windows.Capture() : [];
        string backup = Path.Combine(root, "SettingsBackups");
        if (Directory.Exists(backup) && (File.GetAttributes(backup) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("A pasta de backup foi redirecionada.");
        Directory.CreateDirectory(backup);
        // UTC seconds plus eight GUID hex characters keep two saves in the same second from
        // colliding.
        string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];
        if (originalNative is not null)
        {
            File.WriteAllBytes(Path.Combine(backup, stamp + "-IxteRio.in"), originalNative);
            File.WriteAllBytes(Path.Combine(backup, stamp + "-screen.json"), JsonSerializer.SerializeToUtf8Bytes(originalWindow));
        }
        bool wroteNative = false;
        try
        {
            if (originalNative is not null)
            {
                // Set before the write, so rollback restores the INI and registry even if this
                // write or the registry write throws partway.
                wroteNative = true;
                AtomicWrite(path, Configure(originalNative, p));
                // Effects or Music at 0 also switches the matching on/off flag off.
                windows.Write(new Dictionary<string, int?> {
                    ["WindowMode"] = p.WindowMode != 1 ? 1 : 0,
                    ["Borderless"] = p.WindowMode == 2 ? 1 : 0,
                    ["Resolution"] = 25,
                    ["CustomWidth"] = p.Width, ["CustomHeight"] = p.Height,
                    ["SoundOnOff"] = p.Effects > 0 ? 1 : 0, ["MusicOnOff"] = p.Music > 0 ? 1 : 0,
                    ["VolumeLevel"] = p.Effects, ["SoundVolume"] = p.Music
                });
            }
            // The profile is written last, so an earlier failure leaves the previous profile in
            // place.
            AtomicWrite(appPath, JsonSerializer.SerializeToUtf8Bytes(p));
        }
        catch
        {
            // Writing the captured snapshot back deletes registry values that were originally
            // absent.
            if (wroteNative && originalNative is not null) { AtomicWrite(path, originalNative); windows.Write(originalWindow); }
            if (originalApp is not null) AtomicWrite(appPath, originalApp);
            throw;
        }
    }

    private static void AtomicWrite(string path, byte[] content)
    {
        // A fixed temp file could be swapped by another process between write and move: always create a
        // fresh, uniquely named file and refuse another concurrent writer with FileShare.None.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew throws if the name somehow exists, instead of writing into another file.
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(content);
                // Flush(true) forces the bytes to disk before the rename makes them visible.
                stream.Flush(true);
            }
            // Overwriting replaces the target in one move, so readers see either the old content
            // or the new.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Pushes a stored profile into the INI and registry, using the real registry store and a live
    /// running-game check.
    /// </summary>
    internal static void ApplyPending(string root)
    {
        string appPath = Path.Combine(root, ProfileFile);
        if (!File.Exists(appPath)) return;
        if ((File.GetAttributes(appPath) & FileAttributes.ReparsePoint) != 0 || new FileInfo(appPath).Length > 16 * 1024) throw new InvalidDataException("Perfil de preferências inválido.");
        // Unlike Read, a JSON literal null is an error here, not a fallback to defaults.
        GamePreferences p = JsonSerializer.Deserialize<GamePreferences>(File.ReadAllBytes(appPath)) ?? throw new InvalidDataException("Perfil de preferências vazio.");
        Save(root, p, new NativeWindowPreferences());
    }
}
