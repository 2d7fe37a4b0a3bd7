// Stand-in for Microsoft.Web.WebView2.Core, whose runtime runs on Windows only. Only the members the
// launcher calls, with the package's signatures; each call is handed on to a Chromium page driven
// by PuppeteerSharp.
using System.Drawing;
using System.Net;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    /// <summary>
    /// Empty in this stub, unlike WebView2's options class, which carries settings such as
    /// additional browser arguments.
    /// </summary>
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        // Chromium locks its user data folder, so every view on one folder shares one browser,
        // which closes with the last of them.
        private static readonly Dictionary<string, (Task<IBrowser> Browser, int Views)> Browsers = new Dictionary<string, (Task<IBrowser>, int)>(StringComparer.Ordinal);

        private CoreWebView2Environment(string userDataFolder) => UserDataFolder = userDataFolder;

        internal string UserDataFolder { get; }

        /// <summary>
        /// browserExecutableFolder and options are ignored here, whereas WebView2 uses them to pick
        /// the runtime and its settings.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) =>
            Task.FromResult(new CoreWebView2Environment(Path.GetFullPath(userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2"))));

        internal async Task<IPage> OpenPage(Rectangle screenBounds)
        {
            (Task<IBrowser> Browser, int Views) entry;
            lock (Browsers)
            {
                entry = Browsers.TryGetValue(UserDataFolder, out var open) ? (open.Browser, open.Views + 1) : (Launch(screenBounds), 1);
                Browsers[UserDataFolder] = entry;
            }
            var browser = await entry.Browser.ConfigureAwait(false);
            // The first view takes the page the browser opened with.
            return entry.Views == 1 ? (await browser.PagesAsync().ConfigureAwait(false))[0] : await browser.NewPageAsync().ConfigureAwait(false);
        }

        internal async Task ClosePage(IPage page)
        {
            Task<IBrowser> browser = null;
            lock (Browsers)
            {
                var entry = Browsers[UserDataFolder];
                if (entry.Views > 1) Browsers[UserDataFolder] = (entry.Browser, entry.Views - 1);
                else
                {
                    browser = entry.Browser;
                    Browsers.Remove(UserDataFolder);
                }
            }
            if (browser != null) await (await browser.ConfigureAwait(false)).CloseAsync().ConfigureAwait(false);
            else await page.CloseAsync().ConfigureAwait(false);
        }

        private Task<IBrowser> Launch(Rectangle screenBounds)
        {
            // Without a display the page renders headless; with one, its window is laid over the
            // control. The network flags keep Chromium from calling home on a closed network.
            var headless = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
            var args = new List<string> { "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking", "--disable-component-update", "--disable-sync", "--disable-quic", $"--window-size={Math.Max(screenBounds.Width, 100)},{Math.Max(screenBounds.Height, 100)}" };
            if (!headless) args.Add($"--window-position={screenBounds.X},{screenBounds.Y}");
            Directory.CreateDirectory(UserDataFolder);
            return Puppeteer.LaunchAsync(new LaunchOptions
            {
                ExecutablePath = "/usr/bin/chromium",
                Headless = headless,
                UserDataDir = UserDataFolder,
                DefaultViewport = null,
                Args = args.ToArray()
            });
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
        public bool IsSuccess { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2
    {
        // window.chrome.webview as pages see it in WebView2: postMessage to the host, and message
        // events from it.
        private const string Bridge = @"(() => {
            const listeners = [];
            window.chrome = window.chrome || {};
            window.chrome.webview = {
                postMessage: message => window.__webview2Post(JSON.stringify(message)),
                addEventListener: (type, listener) => { if (type === 'message') listeners.push(listener); }
            };
            window.__webview2Receive = json => { const event = { data: JSON.parse(json) }; listeners.slice().forEach(listener => listener(event)); };
        })();";

        private readonly IPage page;
        private readonly SynchronizationContext ui;
        private readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        private CoreWebView2(IPage page, SynchronizationContext ui)
        {
            this.page = page;
            this.ui = ui;
        }

        internal static async Task<CoreWebView2> CreateAsync(IPage page, SynchronizationContext ui)
        {
            var core = new CoreWebView2(page, ui);
            await page.ExposeFunctionAsync<string, bool>("__webview2Post", json =>
            {
                core.Raise(() => core.WebMessageReceived?.Invoke(core, new CoreWebView2WebMessageReceivedEventArgs(json)));
                return true;
            }).ConfigureAwait(false);
            await page.EvaluateExpressionOnNewDocumentAsync(Bridge).ConfigureAwait(false);
            await page.SetRequestInterceptionAsync(true).ConfigureAwait(false);
            page.Request += async (_, e) =>
            {
                try { await core.Intercept(e.Request).ConfigureAwait(false); }
                catch (PuppeteerException) { }
            };
            return core;
        }

        // Events reach their handlers on the thread that made the control, as WebView2's do.
        private void Raise(Action raise) => ui.Post(_ => raise(), null);

        private Task<bool> RaiseAndWait(Func<bool> raise)
        {
            var result = new TaskCompletionSource<bool>();
            ui.Post(_ =>
            {
                try { result.SetResult(raise()); }
                catch (Exception error) { result.SetException(error); }
            }, null);
            return result.Task;
        }

        private async Task Intercept(IRequest request)
        {
            if (request.IsNavigationRequest && request.Frame == page.MainFrame)
            {
                var starting = new CoreWebView2NavigationStartingEventArgs(request.Url);
                if (await RaiseAndWait(() => { NavigationStarting?.Invoke(this, starting); return starting.Cancel; }).ConfigureAwait(false))
                {
                    await request.AbortAsync().ConfigureAwait(false);
                    return;
                }
            }
            var uri = new Uri(request.Url);
            if (!hosts.TryGetValue(uri.Host, out var folder))
            {
                await request.ContinueAsync().ConfigureAwait(false);
                return;
            }
            // A mapped host is answered from its folder; nothing outside that folder is served.
            var file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
            var found = file.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file);
            await request.RespondAsync(new ResponseData
            {
                Status = found ? HttpStatusCode.OK : HttpStatusCode.NotFound,
                ContentType = ContentType(Path.GetExtension(file)),
                BodyData = found ? File.ReadAllBytes(file) : new byte[0]
            }).ConfigureAwait(false);
        }

        private static string ContentType(string extension)
        {
            switch (extension.ToLowerInvariant())
            {
                case ".html": return "text/html; charset=utf-8";
                case ".js": return "text/javascript; charset=utf-8";
                case ".css": return "text/css; charset=utf-8";
                case ".png": return "image/png";
                case ".webp": return "image/webp";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// accessKind is ignored here; WebView2 uses it to decide whether other origins may load
        /// the mapped files.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) =>
            hosts[hostName] = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar);

        public void Navigate(string uri) => Observe(Navigation(uri));

        private async Task Navigation(string uri)
        {
            var success = false;
            try { success = (await page.GoToAsync(uri).ConfigureAwait(false))?.Ok ?? false; }
            catch (PuppeteerException) { }
            Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success)));
        }

        public void PostWebMessageAsJson(string webMessageAsJson) =>
            Observe(page.EvaluateFunctionAsync("json => window.__webview2Receive && window.__webview2Receive(json)", webMessageAsJson));

        // The result is the script's value as JSON text, "null" when it has none, like WebView2's.
        public async Task<string> ExecuteScriptAsync(string javaScript) =>
            await page.EvaluateFunctionAsync<string>("script => { const value = (0, eval)(script); return value === undefined ? 'null' : JSON.stringify(value) ?? 'null'; }", javaScript).ConfigureAwait(false) ?? "null";

        // Fire-and-forget calls swallow a closed page's errors, which WebView2 would not report
        // either.
        private static void Observe(Task task) => task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }
}
