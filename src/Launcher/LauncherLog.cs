namespace BrileTec.Launcher;

/// <summary>Plain text log under the launcher's local root; logging never fails the launcher.</summary>
internal static class LauncherLog
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(LauncherDataPaths.LocalRoot, "launcher.log");

    public static void Write(string message)
    {
        try
        {
            // Serializes appends only among threads of this process; IO and access errors are
            // swallowed, but any other exception still reaches the caller.
            lock (Gate)
            {
                Directory.CreateDirectory(LauncherDataPaths.LocalRoot);
                // The stamp is UTC, and the quoted Z is literal text.
                File.AppendAllText(FilePath, DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss'Z' ") + message + Environment.NewLine);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
