/*
 * Resolves the install folder and the per-user and shared data folders. The data folders prefer a
 * "QualaRix" directory and fall back to a legacy "DorreVia SmartPOS" directory. The local root is
 * worked out once per process and may rename the legacy folder to the new name. The shared root is
 * checked again on every read and is never moved; it depends on which folder holds
 * multi-system.json.
 */
namespace BillingApp.Helpers;

/// <summary>Install folder and per-user data paths; uses QualaRix if present, else legacy DorreVia SmartPOS.</summary>
public static class AppPaths
{
    /// <summary>
    /// Lazy runs ResolveLocalDataRoot at most once, so the folder move is tried only once per
    /// process. Its result is then cached, even when it is the legacy path.
    /// </summary>
    private static readonly Lazy<string> LocalDataRootLazy = new(ResolveLocalDataRoot);

    /// <summary>Install folder (where the executable lives).</summary>
    public static string ExecutableDirectory
    {
        get
        {
            // Trailing separators are trimmed so that this fallback, like the GetDirectoryName
            // result, has no trailing slash.
            var baseDir = AppContext.BaseDirectory.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);
            try
            {
                var pp = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(pp))
                {
                    // When the process is dotnet.exe or Mono, the process path points at the host
                    // rather than the app, so the base directory is used instead. Any exception
                    // while reading the process path also ends in the base directory.
                    if (Path.GetFileName(pp).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase) || Type.GetType("Mono.Runtime") is not null)
                        return baseDir;
                    var dir = Path.GetDirectoryName(pp);
                    if (!string.IsNullOrWhiteSpace(dir))
                        return dir;
                }
            }
            catch
            {
                // fall through
            }

            return baseDir;
        }
    }

    /// <summary>Per-user data: <c>%LocalAppData%\CBSmartPOS</c>, or legacy <c>DorreVia SmartPOS</c> until migrated.</summary>
    public static string LocalDataRoot => LocalDataRootLazy.Value;

    /// <summary>Shared data folder: <c>%ProgramData%\CBSmartPOS</c>, or legacy <c>DorreVia SmartPOS</c> if still present.</summary>
    public static string CommonDataRoot
    {
        get
        {
            var commonRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            var newRoot = Path.Combine(commonRoot, "QualaRix");
            var legacyRoot = Path.Combine(commonRoot, "DorreVia SmartPOS");

            // The new root wins unless only the legacy folder holds multi-system.json. For
            // example, if neither folder has the file, the new root is returned; if only the
            // legacy folder has it, the legacy root is returned.
            if (File.Exists(Path.Combine(newRoot, "multi-system.json")) ||
                !File.Exists(Path.Combine(legacyRoot, "multi-system.json")))
                return newRoot;

            return legacyRoot;
        }
    }

    private static string ResolveLocalDataRoot()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var newRoot = Path.Combine(local, "QualaRix");
        var legacyRoot = Path.Combine(local, "DorreVia SmartPOS");

        // Migration happens only when the new folder is absent and the legacy folder exists. If
        // both exist, the new folder is used and the legacy folder is left alone. If the move
        // throws, the legacy path is used for the rest of the process.
        if (!Directory.Exists(newRoot) && Directory.Exists(legacyRoot))
        {
            try
            {
                Directory.Move(legacyRoot, newRoot);
            }
            catch
            {
                return legacyRoot;
            }
        }

        return newRoot;
    }
}
