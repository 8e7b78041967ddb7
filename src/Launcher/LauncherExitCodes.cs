namespace BrileTec.Launcher;

/// <summary>Game process exit codes that ask the launcher to act.</summary>
internal static class LauncherExitCodes
{
    /// <summary>
    /// Game exit codes 64 to 67 ask the launcher to act; other codes pass through.
    /// </summary>
    public const int Relogin = 64;
    public const int ContentRefresh = 65;
    public const int UpdateRequired = 66;
    public const int PreparationRestart = 67;
}
