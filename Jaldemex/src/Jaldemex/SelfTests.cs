/*
 * Runs in-process checks that use no network: window bounds, button links, the navigation
 * allow-list, the install-in-use guard, ZIP entry paths, settings rewrites, preference
 * round-trips, embedded keys and assets, and edition filtering. Check throws at the first failure,
 * so the count in the report is the number of checks passed before it. All files go under a fresh
 * temp folder, which is deleted at the end. When JALDEMEX_TEST_REPORT is set, a JSON summary is
 * written to that path. The method returns 0 on success and 1 on failure.
 */
using Microsoft.Win32;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Titan.Launcher;
using IxteRio.Launcher;

namespace Jaldemex {
    internal static class SelfTests {
        /// <summary>
        /// Incremented only by passing checks and reported on both success and failure.
        /// </summary>
        private static int count;
        private static void Check(bool ok, string name) { if (!ok) throw new Exception("Teste falhou: " + name); count++; }
        internal static int Run() {
            var report = Environment.GetEnvironmentVariable("JALDEMEX_TEST_REPORT");
            var root = Path.Combine(Path.GetTempPath(), "JaldemexTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            try {
                // Includes a monitor to the left of the primary one, with negative x; a 2040x1275
                // window at -3000,-100 must end up non-empty and fully inside each work area.
                Rectangle[] work = [new(0, 0, 1366, 728), new(0, 0, 1280, 680), new(0, 0, 1024, 560), new(-1920, 0, 1920, 1040)];
                for (var i = 0; i < work.Length; i++) { var a = work[i]; var b = HubWindow.ConstrainLibraryBounds(new(-3000, -100, 2040, 1275), a); Check(a.Contains(b) && b.Width > 0 && b.Height > 0, "Janela contida na área útil do monitor"); }
                Check(HubWindow.AllowedPokemon("https://melnedor.example/"), "Melnedor permitido");
                (string Game, string Kind, string Url)[] actions = [("ixterio", "register", "https://ixterio.example/registration/"), ("titan", "register", "https://ixterio.example/mobile/?auth=register"), ("pokemon", "register", "https://melnedor.example/"), ("ixterio", "shop", "https://ixterio.example/donate/"), ("titan", "shop", "https://ixterio.example/mobile/donate/"), ("pokemon", "shop", "https://melnedor.example/")];
                for (var i = 0; i < actions.Length; i++) { var (game, kind, url) = actions[i]; Check(GameLinks.For(game, kind) == url, "Destino do botão: " + game + " " + kind); }
                // Each URL must be rejected: plain http, a lookalike host with extra labels,
                // embedded user info, the file scheme, and a non-default port.
                foreach (var url in new[] { "http://melnedor.example/", "https://melnedor.example.evil.test/", "https://user@melnedor.example/", "file:///c:/secret", "https://melnedor.example:8443/" }) Check(!HubWindow.AllowedPokemon(url), "Navegação restrita");
                Check(InstallationUseGuard.BlocksUpdate(root, new NativeImageObservation(false, Path.Combine(root, "Main.exe"), false)), "Jogo correto bloqueia atualização");
                // The sibling folder root + "-other" shares root's text prefix, so this catches
                // containment tests that compare raw strings.
                Check(!InstallationUseGuard.BlocksUpdate(root, new NativeImageObservation(false, Path.Combine(root + "-other", "Main.exe"), false)), "Outro MU não bloqueia");
                // An observation with no image path and the third flag set must still block
                // updates.
                Check(InstallationUseGuard.BlocksUpdate(root, new NativeImageObservation(false, null, true)), "Processo sem identidade preservado");
                // Rejects a parent-directory escape, a drive-rooted segment, and an entry outside
                // the expected top folder.
                foreach (var unsafeName in new[] { "AURORA HARD/../escape.exe", "AURORA HARD/C:/escape.exe", "other/main.exe" }) {
                    var unsafeRejected = false;
                    try { Installer.ValidateEntry(unsafeName, "AURORA HARD/"); } catch { unsafeRejected = true; }
                    Check(unsafeRejected, "ZIP inseguro rejeitado");
                }
                // Latin-1 INI with a key the code does not know, which Configure must keep while
                // it rewrites volume, language, and FPS limit.
                var source = Encoding.Latin1.GetBytes("[Options]\r\nUnknown=keep\r\nMusicVolume=4\r\n[Language]\r\nSelected=POR\r\n");
                var prefs = new GamePreferences(Width: 1920, Height: 1080, FpsIndex: 2, Language: "ENG", WindowMode: 2, Quality: 3, Music: 8, Effects: 6, VSync: true, ShowFps: true, MuteInBackground: true, EnhancedGraphics: true);
                var configured = Encoding.Latin1.GetString(GameSettings.Configure(source, prefs));
                Check(configured.Contains("Unknown=keep") && configured.Contains("MusicVolume=8") && configured.Contains("Selected=ENG") && configured.Contains("FpsLimit=2"), "Configuração TITAN preserva outras chaves");
                var ixterio = Path.Combine(root, "IxteRio");
                Directory.CreateDirectory(Path.Combine(ixterio, "Data", "Sound"));
                // Preserve:42 is an unknown option that must still be there after Save rewrites
                // the file.
                File.WriteAllText(Path.Combine(ixterio, "LauncherOption.if"), "DevModeIndex:5\r\nWindowMode:1\r\nLanguage:0\r\nPreserve:42\r\n");
                File.WriteAllText(Path.Combine(ixterio, "Data", "Sound", "Option.ini"), "{\"MasterMute\":false,\"MasterVolume\":1,\"ChannelMutes\":[false,false,false],\"ChannelVolumes\":[1,1,1]}");
                // Each English locale file named by the store gets a placeholder so the store
                // finds the files it expects.
                foreach (var relative in ClientSettingsStore.EnglishLocaleFiles) { var file = Path.Combine(ixterio, relative); Directory.CreateDirectory(Path.GetDirectoryName(file)!); File.WriteAllText(file, "fixture"); }
                // The registry stub keeps all registry access in memory for this test.
                var store = new ClientSettingsStore(ixterio, Path.Combine(root, "Backup"), new RegistryStub(), () => false, _ => true);
                var loaded = store.Load(false); store.Save(loaded, new ClientVideoSettings(11, 0, 0, false, true));
                Check(File.ReadAllText(Path.Combine(ixterio, "LauncherOption.if")).Contains("Preserve:42"), "Opções AURORA preservadas");
                // Values written by Save must read back through a fresh Load: resolution 11 and
                // sound off.
                Check(store.Load(false).Settings.Resolution == 11 && !store.Load(false).Settings.SoundOn.Value, "Vídeo e áudio AURORA gravados");
                // Serialize and deserialize with the shared options; IxteRioVideo is left unset so
                // its default is checked.
                var preferences = JsonSerializer.Deserialize<HubPreferences>(JsonSerializer.Serialize(new HubPreferences { IxteRioRoot = ixterio, TitanRoot = Path.Combine(root, "IxteRioTitan"), PokemonWidth = 1600, PokemonHeight = 900 }, HubFiles.Json), HubFiles.Json)!;
                // IxteRioVideo was never set, so Resolution 5 checks its default after a round
                // trip.
                Check(preferences.PokemonWidth == 1600 && preferences.IxteRioRoot == ixterio && preferences.IxteRioVideo.Resolution == 5, "Preferências independentes");
                // The same RSA object is reused; each import replaces the key, and each embedded
                // key must be at least 2048 bits.
                using var rsa = RSA.Create(); rsa.ImportFromPem(HubFiles.Resource("ixterio.pem")); Check(rsa.KeySize >= 2048, "Chave AURORA incorporada");
                rsa.ImportFromPem(HubFiles.Resource("titan.pem")); Check(rsa.KeySize >= 2048, "Chave TITAN incorporada");
                // Resource names are normalised to forward slashes so the checks below work
                // whichever separator was embedded.
                var names = typeof(SelfTests).Assembly.GetManifestResourceNames().Select(x => x.Replace('\\', '/')).ToHashSet();
                foreach (var relative in new[] { "ui/index.html", "ui/app.js", "ui/style.css", "ui/cinematic.js", "ui/editorial.css", "ui/responsive.css" }) Check(names.Contains(relative), "Recurso incorporado: " + relative);
                // Covers all three games, so editorial[game] below finds an entry for any game the
                // edition lists.
                Dictionary<string, string[]> editorial = new()
                {
                    ["ixterio"] = ["legend-world", "legend-classes", "legend-setup"],
                    ["titan"] = ["titan-world", "titan-prepare", "titan-install"],
                    ["pokemon"] = ["pokemon-adventure", "pokemon-world", "pokemon-companions"]
                };
                // The pokemon edition's art uses the melnedor file prefix.
                foreach (var game in LauncherEdition.Games) { Check(names.Contains("ui/assets/" + (game == "pokemon" ? "melnedor" : game) + "-hero.png"), "Cenário da edição: " + game); foreach (var story in editorial[game]) Check(names.Contains("ui/assets/news/" + story + ".webp"), "Arte incorporada: " + story); }
                // For this edition these are ixterio and titan: each must be refused, have no hero
                // art, and be reset by Normalize to the default game.
                foreach (var otherGame in new[] { "ixterio", "titan", "pokemon" }.Except(LauncherEdition.Games)) {
                    Check(!LauncherEdition.Allows(otherGame), "Comandos do outro launcher bloqueados: " + otherGame);
                    Check(!names.Contains("ui/assets/" + (otherGame == "pokemon" ? "melnedor" : otherGame) + "-hero.png"), "Cenário do outro launcher ausente: " + otherGame);
                    Check(LauncherEdition.Normalize(new HubPreferences { Selected = otherGame }).Selected == LauncherEdition.DefaultGame, "Seleção antiga normalizada: " + otherGame);
                }
                // network, persistent, and elevated are fixed literals, not measured.
                if (report is not null) File.WriteAllText(report, JsonSerializer.Serialize(new { success = true, tests = count, network = false, persistent = false, elevated = false }, HubFiles.Json));
                return 0;
            } catch (Exception ex) {
                if (report is not null) File.WriteAllText(report, JsonSerializer.Serialize(new { success = false, tests = count, error = ex.ToString() }, HubFiles.Json));
                return 1;
            } finally {
                // Deletes only a folder that is named JaldemexTests- and lies under the temp path.
                var full = Path.GetFullPath(root);
                if (Path.GetFileName(full).StartsWith("JaldemexTests-", StringComparison.Ordinal) &&
                    full.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase)) Directory.Delete(full, true);
            }
        }
        /// <summary>
        /// In-memory registry: it starts with all three values absent; Write stores resolution and
        /// window mode as DWORDs plus a fixed string, and Restore puts a snapshot back.
        /// </summary>
        private sealed class RegistryStub : INativeClientRegistry {
            private NativeRegistrySnapshot current = new(new(false, RegistryValueKind.None, null), new(false, RegistryValueKind.None, null), new(false, RegistryValueKind.None, null));
            public NativeRegistrySnapshot Read() => current;
            public void Write(ClientVideoSettings s) => current = new(new(true, RegistryValueKind.DWord, s.Resolution), new(true, RegistryValueKind.DWord, s.WindowMode), new(true, RegistryValueKind.String, "Eng"));
            public void Restore(NativeRegistrySnapshot s) => current = s;
        }
    }
}
