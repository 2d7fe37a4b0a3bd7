/*
 * Entry point. --self-test runs the offline checks and exits with their code. --lifecycle-test
 * needs JALDEMEX_TEST_PROFILE and runs the UI lifecycle test under its own mutex. A normal start
 * allows one instance per session through a named mutex: a second copy brings the running window
 * forward and quits. The owning instance sets its taskbar identity, starts WinForms, logs and
 * reports unhandled UI errors, and runs the hub window.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Jaldemex {
    internal static class Program {
        internal static bool TestMode;
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hwnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int cmd);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
        [STAThread]
        private static void Main(string[] args) {
            var test = args.Contains("--lifecycle-test");
            // TestMode is true for either test flag, even though self-test returns on the next
            // line.
            TestMode = args.Contains("--self-test") || test;
            if (args.Contains("--self-test")) { Environment.ExitCode = SelfTests.Run(); return; }
            // Exit code 2 means the lifecycle test was started without a test profile variable.
            if (test && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("JALDEMEX_TEST_PROFILE"))) {
                Environment.ExitCode = 2;
                return;
            }
            // The test mutex name adds the first 16 hex digits of a SHA-256 of HubFiles.Base, so
            // test runs on different base paths neither block each other nor block a normal
            // instance.
            var mutexName = test
                ? @"Local\JaldemexGames.Test." + LauncherEdition.Id + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(HubFiles.Base)))[..16]
                : @"Local\" + LauncherEdition.Id;
            using var mutex = new Mutex(true, mutexName, out var owned);
            // Exit code 3 means another lifecycle test on the same base already holds the mutex.
            if (!owned && test) { Environment.ExitCode = 3; return; }
            if (!owned) {
                // Skips this process and any copy without a main window, and acts only on the
                // first match.
                foreach (var process in Process.GetProcessesByName(LauncherEdition.ProcessName))
                    using (process)
                        if (process.Id != Environment.ProcessId && process.MainWindowHandle != IntPtr.Zero) {
                            // 9 is the Win32 restore command, which un-minimises the window before
                            // it is brought to the front.
                            ShowWindow(process.MainWindowHandle, 9);
                            SetForegroundWindow(process.MainWindowHandle);
                            break;
                        }
                return;
            }
            SetCurrentProcessExplicitAppUserModelID(LauncherEdition.Id);
            ApplicationConfiguration.Initialize();
            if (test) { Environment.ExitCode = LifecycleTests.Run(); return; }
            Application.ThreadException += (_, e) => {
                HubFiles.Log(e.Exception);
                MessageBox.Show("O launcher encontrou um problema. Seus jogos foram preservados.\n" + e.Exception.Message, "LUMEN PLAY");
            };
            try { Application.Run(new HubWindow()); } catch (Exception ex) { HubFiles.Log(ex); MessageBox.Show(ex.Message, "LUMEN PLAY"); }
        }
    }
}
