/*
 * Holds the process-wide optional profile root and derives every launcher data folder from it.
 * Configure must run before the path properties are read. Until then ProfileRoot is null, and each
 * property falls back to the per-user local or roaming application-data BrileTec folder. With a
 * profile root, settings and local data share that root, and installs go into its install
 * subfolder.
 */
namespace BrileTec.Launcher;

/// <summary>
/// Explicit profile isolation for the Windows launcher (`--profile-root`). The root holds settings
/// and installs within one profile whose ancestors are checked for links.
/// </summary>
internal static class LauncherDataPaths
{
    public static string? ProfileRoot { get; private set; }

    public static bool IsIsolated => ProfileRoot is not null;

    public static string LocalRoot => ProfileRoot
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "BrileTec");

    public static string SettingsRoot => ProfileRoot
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "BrileTec");

    /// <summary>
    /// Without a profile root, installs share LocalRoot itself rather than a subfolder of it.
    /// </summary>
    public static string InstallRoot => ProfileRoot is { } root
        ? Path.Combine(root, "install")
        : LocalRoot;

    public static string SoloRoot => Path.Combine(LocalRoot, "solo-world");

    public static void Configure(string[] args)
    {
        ProfileRoot = ParseProfileRoot(args);
    }

    internal static string? ParseProfileRoot(string[] args)
    {
        string? result = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] != "--profile-root") continue;
            // Rejects a second --profile-root, a flag with no following value, and a relative
            // path. The ++i also consumes the path so the loop does not examine it as a flag.
            if (result is not null || ++i >= args.Length || !Path.IsPathFullyQualified(args[i]))
                throw new ArgumentException("--profile-root requires one absolute directory path.");
            result = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[i]));
            // Rejects a bare filesystem root, such as a drive root once normalized.
            if (string.Equals(result, Path.TrimEndingDirectorySeparator(Path.GetPathRoot(result)!), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("--profile-root must name a directory below a filesystem root.");
            // Walks from the profile root up to the filesystem root. Components that do not exist
            // yet are skipped. An existing one that is a reparse point, or a file rather than a
            // directory, fails.
            for (var component = result; component is not null; component = Path.GetDirectoryName(component))
            {
                if (!Directory.Exists(component) && !File.Exists(component)) continue;
                var attributes = File.GetAttributes(component);
                if ((attributes & FileAttributes.ReparsePoint) != 0 || (attributes & FileAttributes.Directory) == 0)
                    throw new ArgumentException("--profile-root must have directory ancestors without links.");
            }
        }
        // Null when the flag is absent.
        return result;
    }
}
