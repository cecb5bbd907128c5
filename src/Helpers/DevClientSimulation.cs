using System.IO;

namespace BillingApp.Helpers;

/// <summary>
/// Local development only: simulates a separate client PC.
/// <para>Enable by creating <see cref="FlagFileName"/> in the app output folder (same folder as BillingApp.exe).</para>
/// Requires API host 127.0.0.1 or localhost.
/// </summary>
public static class DevClientSimulation
{
    public const string FlagFileName = "simulate-client.flag";

    public static bool Enabled => _enabled.Value;

    /// <summary>
    /// This is evaluated once per process, so adding the flag file takes effect only after a
    /// restart.
    /// </summary>
    private static readonly Lazy<bool> _enabled = new(() =>
    {
        try
        {
            var flag = Path.Combine(AppPaths.ExecutableDirectory, FlagFileName);
            if (!File.Exists(flag))
                return false;
            var host = new Uri("https://qualarix.dorrevia.example").Host;
            return host == "127.0.0.1" || host == "localhost" || host == "::1";
        }
        catch
        {
            // Any failure here leaves simulation disabled.
            return false;
        }
    });
}
