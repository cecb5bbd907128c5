namespace BillingApp.Helpers;

/// <summary>Appends warnings and errors to a daily log file under the per-user data folder.</summary>
public static class Logger
{
    private static readonly object Gate = new();

    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex is null ? message : message + Environment.NewLine + ex);

    public static void Warning(string message) => Write("WARN", message);

    private static void Write(string level, string text)
    {
        try
        {
            // Resolved inside the try, so a failure to find or create the data folder is swallowed
            // too.
            var folder = Path.Combine(AppPaths.LocalDataRoot, "Logs");
            lock (Gate)
            {
                Directory.CreateDirectory(folder);
                // The file is named by the local date at write time, so each day starts a new
                // app-yyyyMMdd.log.
                File.AppendAllText(Path.Combine(folder, $"app-{DateTime.Now:yyyyMMdd}.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {text}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never take the app down.
        }
    }
}
