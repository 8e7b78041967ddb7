/*
 * PostPhase sends one of these strings as the value of a phase message. The page therefore
 * receives them exactly as written here.
 */
namespace BrileTec.Launcher;

/// <summary>Phase values shown by the UI.</summary>
internal static class LauncherPhase
{
    public const string Ready = "ready";
    public const string Update = "update";
    public const string Downloading = "downloading";
    public const string Installing = "installing";
    public const string Launching = "launching";
    public const string Verifying = "verifying";
    public const string Repairing = "repairing";
    public const string SelfUpdating = "selfUpdating";
}
