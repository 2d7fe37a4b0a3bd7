/*
 * Tests ClientSettingsStore against a temporary client folder holding an options file, a sound
 * file and an in-memory registry. The tests cover a save refused while the game runs, a failed
 * save rolled back with a backup kept, strict versus lenient loading, and the locale files English
 * text requires. TitanInstallerTests checks path rules in Installer and one case of
 * InstallationUseGuard.
 */
using IxteRio.Launcher;
using Microsoft.Win32;
using Titan.Launcher;

namespace Jaldemex.Tests;

public sealed class ClientSettingsStoreTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "JaldemexClient-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Refers to the nested fake below, which hides Microsoft.Win32.Registry inside this class.
    /// </summary>
    private readonly Registry registry = new();
    private string Options => Path.Combine(root, "LauncherOption.if");

    // Records what the store does to the registry; Write fails when told to.
    private sealed class Registry : INativeClientRegistry
    {
        /// <summary>
        /// The resolution is present as DWord 5, matching DevModeIndex in the options file; the
        /// window mode and language are absent.
        /// </summary>
        internal NativeRegistrySnapshot Current = new(new(true, RegistryValueKind.DWord, 5), new(false, RegistryValueKind.None, null), new(false, RegistryValueKind.None, null));
        internal bool Fail;
        public NativeRegistrySnapshot Read() => Current;
        public void Write(ClientVideoSettings settings)
        {
            // The value is changed before the throw, so a failing write still leaves the registry
            // altered, and the store must undo it through Restore.
            Current = new(new(true, RegistryValueKind.DWord, settings.Resolution), Current.WindowMode, Current.Language);
            if (Fail) throw new IOException("registro");
        }
        public void Restore(NativeRegistrySnapshot snapshot) => Current = snapshot;
    }

    public ClientSettingsStoreTests()
    {
        Directory.CreateDirectory(Path.Combine(root, "Data", "Sound"));
        File.WriteAllText(Options, "DevModeIndex:5\r\nWindowMode:1\r\nLanguage:0\r\nKeep:1\r\n");
        File.WriteAllText(Path.Combine(root, "Data", "Sound", "Option.ini"), "{\"MasterMute\":true,\"MasterVolume\":1}");
    }

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// The delegates stand for whether the game is running and whether a locale file is genuine.
    /// </summary>
    private ClientSettingsStore Store(bool running = false, bool genuine = true) =>
        new(root, Path.Combine(root, "Backup"), registry, () => running, _ => genuine);

    [Fact]
    public void SaveRefusesWhileTheGameRunsAndChangesNothing()
    {
        var store = Store(running: true);
        // Saving resolution 9 while the game runs must throw, and a fresh load must still find 5.
        Assert.Throws<IOException>(() => store.Save(store.Load(true), new ClientVideoSettings(9, 0, 0, true, null)));
        Assert.Equal(5, Store().Load(true).Settings.Resolution);
    }

    [Fact]
    public void AFailedStepPutsBackTheFilesAndTheRegistryAndKeepsABackup()
    {
        var store = Store();
        var before = File.ReadAllText(Options);
        registry.Fail = true;
        // The registry write is the failing step.
        Assert.Throws<IOException>(() => store.Save(store.Load(true), new ClientVideoSettings(9, 0, 0, true, null)));
        Assert.Equal(before, File.ReadAllText(Options));
        Assert.Equal(5, registry.Current.Resolution.Value);
        // The sound file set MasterMute true, so sound still reads as off after the rollback.
        Assert.False(Store().Load(true).Settings.SoundOn);
        // The backup copy of the options file carries a prefix before the original name.
        Assert.Contains(Directory.GetFiles(Path.Combine(root, "Backup")), file => file.EndsWith("-LauncherOption.if"));
    }

    [Fact]
    public void StrictLoadRefusesAMissingValueWhereLenientLoadTakesTheDefault()
    {
        // The options file lacks DevModeIndex, so a strict load throws.
        File.WriteAllText(Options, "WindowMode:2\r\n");
        Assert.Throws<InvalidDataException>(() => Store().Load(true));
        File.WriteAllText(Path.Combine(root, "Data", "Sound", "Option.ini"), "[Sound]\r\nMasterMute=1\r\n");
        var settings = Store().Load(false).Settings;
        // A lenient load gives the default resolution and keeps window mode 2. The INI-style sound
        // text yields no sound setting.
        Assert.Equal((ClientVideoSettings.Default.Resolution, 2, (bool?)null), (settings.Resolution, settings.WindowMode, settings.SoundOn));
    }

    [Fact]
    public void EnglishTextNeedsEveryLocaleFileInPlaceAndGenuine()
    {
        var english = new ClientVideoSettings(5, 1, 0, null, true);
        // Fails while no locale file exists; it fails again below when the files exist but fail
        // the genuine check.
        Assert.Throws<InvalidDataException>(() => Store().Save(Store().Load(true), english));
        foreach (var relative in ClientSettingsStore.EnglishLocaleFiles)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, relative))!);
            File.WriteAllText(Path.Combine(root, relative), "texto");
        }
        Assert.Throws<InvalidDataException>(() => Store(genuine: false).Save(Store().Load(true), english));
        Store().Save(Store().Load(true), english);
    }
}

public sealed class TitanInstallerTests
{
    [Fact]
    public void AnEntryUnderThePrefixIsAcceptedAndAGoneProcessNeverBlocks()
    {
        Installer.ValidateEntry("AURORA HARD/Data/Main.exe", "AURORA HARD/");
        // The first flag is what Installer sets when a process has exited, so a path inside the
        // folder does not block.
        Assert.False(InstallationUseGuard.BlocksUpdate("/games/titan", new NativeImageObservation(true, "/games/titan/Main.exe", false)));
    }

    /// <summary>
    /// These are a blank root, a relative one, and one equal to its own path root.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("relative/titan")]
    [InlineData("/")]
    public void ValidateRootRefusesWhatIsNotAFolderBelowTheDriveRoot(string root) =>
        Assert.Throws<InvalidDataException>(() => Installer.ValidateRoot(root));
}
