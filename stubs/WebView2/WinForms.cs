// Stand-in for Microsoft.Web.WebView2.WinForms, whose runtime runs on Windows only: the control
// opens a Chromium page through PuppeteerSharp and closes its browser when disposed.
using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;
using PuppeteerSharp;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private CoreWebView2Environment environment;
        private IPage page;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            this.environment = environment ?? await CoreWebView2Environment.CreateAsync();
            var ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            page = await this.environment.OpenPage(RectangleToScreen(ClientRectangle));
            // A control disposed while its page opened closes that page again and fails, as
            // WebView2 does.
            if (IsDisposed)
            {
                await this.environment.ClosePage(page);
                page = null;
                throw new ObjectDisposedException(nameof(WebView2));
            }
            CoreWebView2 = await CoreWebView2.CreateAsync(page, ui);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && page != null)
            {
                // Closing waits off the UI thread, so no continuation needs the thread it blocks.
                var closing = page;
                page = null;
                Task.Run(() => environment.ClosePage(closing)).Wait(TimeSpan.FromSeconds(10));
            }
            base.Dispose(disposing);
        }
    }
}
