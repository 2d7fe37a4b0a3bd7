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
        private readonly WebView2 view = new() { Dock = DockStyle.Fill };
        private FormWindowState lastState;

        internal bool ReadyForLifecycleTest { get; private set; }

        internal HubWindow() {
            Text = LauncherEdition.Name;
            StartPosition = FormStartPosition.Manual;
            var work = Screen.PrimaryScreen.WorkingArea;
            Bounds = ConstrainLibraryBounds(new Rectangle(work.X + (work.Width - 1280) / 2, work.Y + (work.Height - 800) / 2, 1280, 800), work);
            lastState = WindowState;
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
            view.CoreWebView2.Navigate($"https://{PageHost}/index.html");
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
