using System.Diagnostics;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Jaldemex {
    /// <summary>
    /// The hub's window: the page built into the program, shown in WebView2 through a virtual
    /// host name.
    /// </summary>
    internal sealed class HubWindow : Form {
        private const string PageHost = "hub.jaldemex.example";
        private const string PokemonSite = "https://melnedor.example/";
        private readonly WebView2 view = new() { Dock = DockStyle.Fill };
        private readonly HubPreferences preferences = HubPreferences.Read();
        private FormWindowState lastState;
        private Form? gameWindow;

        internal bool ReadyForLifecycleTest { get; private set; }

        internal HubWindow() {
            Text = LauncherEdition.Name;
            StartPosition = FormStartPosition.Manual;
            var work = Screen.PrimaryScreen.WorkingArea;
            Bounds = ConstrainLibraryBounds(new Rectangle(work.X + (work.Width - 1280) / 2, work.Y + (work.Height - 800) / 2, 1280, 800), work);
            Controls.Add(view);
            Load += async (_, _) => await OpenPage();
            Shown += (_, _) => PostVisibility();
            // Minimising and restoring both come through Resize; the page hears only real changes.
            Resize += (_, _) => {
                if (WindowState == lastState) return;
                lastState = WindowState;
                PostVisibility();
            };
        }

        private async Task OpenPage() {
            // The page's files are written out under the profile, where the virtual host serves
            // them from.
            var folder = Path.Combine(HubFiles.Base, "ui");
            var assembly = typeof(HubWindow).Assembly;
            foreach (var name in assembly.GetManifestResourceNames()) {
                var relative = name.Replace('\\', '/');
                if (!relative.StartsWith("ui/", StringComparison.Ordinal)) continue;
                var file = Path.Combine(folder, relative["ui/".Length..].Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                using var source = assembly.GetManifestResourceStream(name)!;
                using var target = File.Create(file);
                source.CopyTo(target);
            }
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(HubFiles.Base, "WebView2"));
            await view.EnsureCoreWebView2Async(environment);
            view.CoreWebView2.SetVirtualHostNameToFolderMapping(PageHost, folder, CoreWebView2HostResourceAccessKind.Deny);
            view.CoreWebView2.NavigationCompleted += (_, e) => {
                if (!e.IsSuccess) return;
                ReadyForLifecycleTest = true;
                PostVisibility();
            };
            view.CoreWebView2.WebMessageReceived += async (_, e) => await Command(e.WebMessageAsJson);
            view.CoreWebView2.Navigate($"https://{PageHost}/index.html");
        }

        private async Task Command(string json) {
            using var message = JsonDocument.Parse(json);
            var root = message.RootElement;
            var game = root.GetProperty("game").GetString() ?? "";
            // The page may only command this edition's games.
            if (!LauncherEdition.Allows(game)) return;
            switch (root.GetProperty("type").GetString()) {
                case "play":
                    await Play();
                    break;
                case "link":
                    // Mono's shell execute gives up on a URL even where xdg-open is found, so off
                    // Windows the system browser is reached through xdg-open itself.
                    var link = GameLinks.For(game, root.GetProperty("kind").GetString() ?? "");
                    var start = Environment.OSVersion.Platform == PlatformID.Win32NT ? new ProcessStartInfo(link) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", "\"" + link + "\"");
                    Process.Start(start)?.Dispose();
                    break;
            }
        }

        /// <summary>
        /// Shows the game's site in a window of its own, whose web view keeps to that site and has
        /// its own browser data; the size the player leaves it at is kept.
        /// </summary>
        private async Task Play() {
            if (gameWindow is { IsDisposed: false }) {
                gameWindow.Activate();
                return;
            }
            var gameView = new WebView2 { Dock = DockStyle.Fill };
            var game = gameWindow = new Form { Text = LauncherEdition.Name, StartPosition = FormStartPosition.Manual, ClientSize = new Size(preferences.PokemonWidth, preferences.PokemonHeight) };
            var work = Screen.FromControl(this).WorkingArea;
            game.Bounds = ConstrainLibraryBounds(new Rectangle(work.X + (work.Width - game.Width) / 2, work.Y + (work.Height - game.Height) / 2, game.Width, game.Height), work);
            game.Controls.Add(gameView);
            var size = gameView.Size;
            game.Resize += (_, _) => {
                if (game.WindowState == FormWindowState.Normal) size = gameView.Size;
            };
            game.FormClosed += (_, _) => {
                if (size == new Size(preferences.PokemonWidth, preferences.PokemonHeight)) return;
                preferences.PokemonWidth = size.Width;
                preferences.PokemonHeight = size.Height;
                preferences.Write();
            };
            game.Show(this);
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(HubFiles.Base, "PokemonWebView2"));
            // The player may close the window while its web view still opens; then nothing is left
            // to show.
            try { await gameView.EnsureCoreWebView2Async(environment); } catch (Exception) when (gameView.IsDisposed) { return; }
            gameView.CoreWebView2.NavigationStarting += (_, e) => e.Cancel = !AllowedPokemon(e.Uri);
            gameView.CoreWebView2.Navigate(PokemonSite);
        }

        // The opening plays only while the window can be seen.
        private void PostVisibility() =>
            view.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "visibility", active = Visible && WindowState != FormWindowState.Minimized }));

        /// <summary>
        /// Fits the window inside the monitor's work area, moving it on screen and shrinking it
        /// where it is too large.
        /// </summary>
        internal static Rectangle ConstrainLibraryBounds(Rectangle bounds, Rectangle workArea) {
            var width = Math.Max(1, Math.Min(bounds.Width, workArea.Width));
            var height = Math.Max(1, Math.Min(bounds.Height, workArea.Height));
            var x = Math.Min(Math.Max(bounds.X, workArea.Left), workArea.Right - width);
            var y = Math.Min(Math.Max(bounds.Y, workArea.Top), workArea.Bottom - height);
            return new Rectangle(x, y, width, height);
        }

        /// <summary>
        /// Only the game's own site over https on its default port, with no user info, may be
        /// shown.
        /// </summary>
        internal static bool AllowedPokemon(string url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host == "melnedor.example" && uri.IsDefaultPort && uri.UserInfo.Length == 0;
    }
}
