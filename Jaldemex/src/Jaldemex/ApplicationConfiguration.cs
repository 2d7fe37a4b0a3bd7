namespace Jaldemex {
    /// <summary>
    /// What newer .NET generates as ApplicationConfiguration, written out for net48.
    /// </summary>
    internal static class ApplicationConfiguration {
        internal static void Initialize() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
