/*
 * Runs the hub window in a real message loop and uses a 150 ms timer to poll until the window
 * reports it is ready, or to give up after 25 s. When ready, it tells the page it is visible and
 * waits. It then reads the opening animation's state, checks that it has advanced and is shown,
 * clicks skip, and checks that it is hidden. Each failure is caught and kept, and closing the
 * window ends Application.Run. The outcome flags go to lifecycle-result.json under HubFiles.Base,
 * and the method returns 0 only if every step passed.
 */
using System.Text.Json;

namespace Jaldemex {
    internal static class LifecycleTests {
        internal static int Run() {
            Exception? failure = null;
            var initialized = false;
            var closed = false;
            var introAnimated = false;
            var skipWorked = false;
            string? introState = null;
            // Exceptions thrown on the UI thread come here, not to the outer catch; exiting the
            // thread stops Application.Run from hanging after a crash.
            ThreadExceptionEventHandler capture = (_, e) => {
                failure = e.Exception;
                Application.ExitThread();
            };
            Application.ThreadException += capture;
            try {
                using var window = new HubWindow();
                using var timer = new System.Windows.Forms.Timer { Interval = 150 };
                var watch = System.Diagnostics.Stopwatch.StartNew();
                window.FormClosed += (_, _) => {
                    closed = true;
                };
                // Async handler: the timer is stopped before the first await, so later ticks
                // cannot start the test again while it is still waiting.
                timer.Tick += async (_, _) => {
                    if (window.ReadyForLifecycleTest) {
                        initialized = true;
                        timer.Stop();
                        try {
                            // Single throws unless exactly one WebView2 is a direct child control;
                            // the catch below records that error.
                            var core = window.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().Single().CoreWebView2;
                            core.PostWebMessageAsJson("{\"type\":\"visibility\",\"active\":true}");
                            await Task.Delay(1200);
                            introState = await core.ExecuteScriptAsync(
                                "JSON.stringify({elapsed:Number(document.querySelector('.opening').dataset.elapsed),hidden:document.querySelector('.opening').hidden,display:getComputedStyle(document.querySelector('.opening')).display,systemReduced:matchMedia('(prefers-reduced-motion:reduce)').matches})")
                                .WaitAsync(TimeSpan.FromSeconds(5));
                            // ExecuteScriptAsync returns its result as JSON, and the script
                            // already returns a JSON string, so the result is first decoded to a
                            // string and then parsed.
                            using var state = JsonDocument.Parse(JsonSerializer.Deserialize<string>(introState)!);
                            // All three must hold: more than 0.2 elapsed, not hidden, and not
                            // display none; a stalled or hidden opening fails.
                            introAnimated = state.RootElement.GetProperty("elapsed").GetDouble() > .2 &&
                                !state.RootElement.GetProperty("hidden").GetBoolean() &&
                                state.RootElement.GetProperty("display").GetString() != "none";
                            if (!introAnimated) throw new Exception($"A abertura nativa não avançou: {introState}");
                            await core.ExecuteScriptAsync("document.querySelector('.skip-cinema').click()");
                            await Task.Delay(600);
                            var hidden = await core.ExecuteScriptAsync("document.querySelector('.opening').hidden");
                            // A boolean script result comes back as the JSON literal true, so the
                            // text is compared directly.
                            skipWorked = hidden == "true";
                            if (!skipWorked) throw new Exception("Pular abertura falhou.");
                        } catch (Exception ex) {
                            failure = ex;
                        }
                        // Runs whether the test passed or failed; closing fires FormClosed, which
                        // sets closed and lets Application.Run return.
                        window.Close();
                    } else if (watch.Elapsed > TimeSpan.FromSeconds(25)) {
                        timer.Stop();
                        failure = new TimeoutException("WebView2 initialization did not complete.");
                        window.Close();
                    }
                };
                window.Shown += (_, _) => timer.Start();
                Application.Run(window);
            } catch (Exception ex) {
                failure = ex;
            } finally {
                Application.ThreadException -= capture;
            }
            // A run that passes every check still fails if any exception was recorded.
            var success = initialized && closed && introAnimated && skipWorked && failure is null;
            Directory.CreateDirectory(HubFiles.Base);
            File.WriteAllText(Path.Combine(HubFiles.Base, "lifecycle-result.json"), JsonSerializer.Serialize(new { success, initialized, closed, introAnimated, skipWorked, introState, error = failure?.ToString() }, HubFiles.Json));
            return success ? 0 : 1;
        }
    }
}
