/*
 * Runs the hub window in-process and drives its page by script to check what reaches the system
 * browser, when the game window opens, and what is saved when it closes. Each test gets its own
 * profile folder, named in an environment variable, and a script named xdg-open placed first on
 * PATH that appends every link it is handed to opened.txt. WithHub owns the message loop: it waits
 * for the hub to be ready, runs a test's steps on the UI thread, closes the hub, then rethrows the
 * first failure seen.
 */
using Microsoft.Web.WebView2.WinForms;

namespace Jaldemex.Tests;

public sealed class HubWindowTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh, uniquely named
    /// folder.
    /// </summary>
    private readonly string profile = Path.Combine(Path.GetTempPath(), "JaldemexHub-" + Guid.NewGuid().ToString("N"));
    private readonly string opened;
    /// <summary>
    /// PATH is process-wide, so the original is kept here and put back in Dispose.
    /// </summary>
    private readonly string path = Environment.GetEnvironmentVariable("PATH") ?? "";

    public HubWindowTests()
    {
        // The profile is the test's own, and a stand-in xdg-open first on PATH records the links
        // handed to the system browser.
        Directory.CreateDirectory(profile);
        opened = Path.Combine(profile, "opened.txt");
        // The script appends its arguments as one line per call, so a test can read back every
        // link that was opened.
        File.WriteAllText(Path.Combine(profile, "xdg-open"), $"#!/bin/sh\necho \"$@\" >> '{opened}'\n");
        // The file must be executable before the hub can launch it, so the test waits for chmod to
        // finish.
        System.Diagnostics.Process.Start("chmod", $"+x '{Path.Combine(profile, "xdg-open")}'")!.WaitForExit();
        // The profile folder comes first, so this script is found before any real xdg-open.
        Environment.SetEnvironmentVariable("PATH", profile + ":" + path);
        Environment.SetEnvironmentVariable("JALDEMEX_TEST_PROFILE", profile);
        Program.TestMode = true;
    }

    public void Dispose()
    {
        // Without this, later tests in the same process would keep launching the recording script.
        Environment.SetEnvironmentVariable("PATH", path);
        // Chromium may still be writing its profile as it exits; a leftover temp folder is harmless.
        try { Directory.Delete(profile, true); } catch (IOException) { }
    }

    /// <summary>
    /// Polls up to 100 times, 100 ms apart (about 10 s). The first probe runs at once, and the
    /// first non-null value is returned.
    /// </summary>
    private static async Task<T> WaitFor<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 100; i++, await Task.Delay(100))
            if (probe() is { } found) return found;
        throw new TimeoutException();
    }

    // Runs the hub until its page has loaded, then the steps on its UI thread, then closes it.
    private static void WithHub(Func<HubWindow, Microsoft.Web.WebView2.Core.CoreWebView2, Task> steps)
    {
        // Keeps only the first failure, whether it is raised on the UI thread or by the steps.
        Exception? failure = null;
        ThreadExceptionEventHandler capture = (_, e) => failure ??= e.Exception;
        Application.ThreadException += capture;
        using var window = new HubWindow();
        using var timer = new System.Windows.Forms.Timer { Interval = 150 };
        // The tick handler is async, so later ticks could fire while the steps are awaiting.
        // Stopping the timer first keeps the steps from running twice.
        timer.Tick += async (_, _) => {
            if (!window.ReadyForLifecycleTest) return;
            timer.Stop();
            // Single throws unless the hub holds exactly one WebView2 control.
            try { await steps(window, window.Controls.OfType<WebView2>().Single().CoreWebView2); }
            catch (Exception ex) { failure ??= ex; }
            // Closing the main form ends Application.Run below, even after a failure.
            window.Close();
        };
        window.Shown += (_, _) => timer.Start();
        // Blocks this test thread in the hub's message loop until the window closes.
        Application.Run(window);
        Application.ThreadException -= capture;
        if (failure is not null) throw new Exception("Hub falhou", failure);
    }

    [Fact]
    public void CommandsOpenLinksAndTheGameAndKeepItsSizeButIgnoreOtherEditions()
    {
        // Selects titan and stores a 900×500 game size before the hub starts.
        File.WriteAllText(Path.Combine(profile, "preferences.json"), "{\"Selected\":\"titan\",\"PokemonWidth\":900,\"PokemonHeight\":500}");
        WithHub(async (window, core) => {
            // Messages posted straight through the bridge for the titan edition must open neither
            // a link nor a window within 1.5 s.
            await core.ExecuteScriptAsync("window.chrome.webview.postMessage({type:'link',game:'titan',kind:'shop'}); window.chrome.webview.postMessage({type:'play',game:'titan'})");
            await Task.Delay(1500);
            Assert.False(File.Exists(opened));
            Assert.Equal(1, Application.OpenForms.Count);

            await core.ExecuteScriptAsync("document.querySelector('[data-kind=register]').click()");
            // echo adds a newline, so the recorded link is trimmed before comparing.
            Assert.Equal("https://melnedor.example/", (await WaitFor(() => File.Exists(opened) ? File.ReadAllText(opened) : null)).Trim());

            await core.ExecuteScriptAsync("document.querySelector('[data-command=play]').click()");
            // The game is the first open form other than the hub.
            var game = await WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != window));
            Assert.Equal(new Size(900, 500), game.ClientSize);
            game.ClientSize = new Size(1000, 600);
            game.Close();
        });
        var saved = HubPreferences.Read();
        // The resized game size is saved, and the selection has fallen back to the default game
        // instead of titan.
        Assert.Equal((1000, 600, LauncherEdition.DefaultGame), (saved.PokemonWidth, saved.PokemonHeight, saved.Selected));
    }

    [Fact]
    public void ClosingTheGameWhileItLoadsLeavesNoBrowserOpen()
    {
        // Puppeteer hands UserDataDir to Chromium as this argument, so it marks any browser still
        // using the game's folder.
        var folder = "--user-data-dir=" + Path.Combine(profile, "PokemonWebView2");
        WithHub(async (window, core) => {
            await core.ExecuteScriptAsync("document.querySelector('[data-command=play]').click()");
            (await WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != window))).Close();
            // Leaves time for the page opening and closing that are still pending to finish.
            await Task.Delay(8000);
        });
        // A process may exit or refuse the read while /proc is scanned, so such a read counts as
        // no match.
        Assert.DoesNotContain(Directory.GetDirectories("/proc"), process => {
            try { return File.ReadAllText(Path.Combine(process, "cmdline")).Contains(folder); } catch (Exception) { return false; }
        });
    }
}
