namespace BillingApp
{
    /// <summary>What the newer Windows Forms SDK generates for Program.Main: visual styles and the default text rendering.</summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            // Must run before the first window is created; compatible (GDI+) text rendering stays
            // off.
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
