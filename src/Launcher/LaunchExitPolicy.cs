/*
 * Maps a launched client's exit code, plus whether a relaunch is allowed, whether a guest already
 * retried and the sign-in identity, to the launcher's next action; unrecognised codes pass
 * through.
 */
namespace BrileTec.Launcher;

internal static class LaunchExitPolicy
{
    public static LaunchExitAction Decide(
        int exitCode,
        bool canRelaunch,
        bool guestRetried,
        string identity)
    {
        // A local identity reacts only to a preparation restart, and every other code, Relogin
        // included, passes through.
        if (identity == "local" && exitCode != LauncherExitCodes.PreparationRestart)
            return LaunchExitAction.Passthrough;
        // Arms are tried in order, so for Relogin a non-guest goes to account relogin, while a
        // guest remints once and is then exhausted.
        return exitCode switch
        {
            LauncherExitCodes.PreparationRestart => LaunchExitAction.RestartPreparation,
            LauncherExitCodes.Relogin when !string.Equals(identity, "guest", StringComparison.Ordinal) => LaunchExitAction.ReloginAccount,
            LauncherExitCodes.Relogin when !guestRetried => LaunchExitAction.ReloginGuestRemint,
            LauncherExitCodes.Relogin => LaunchExitAction.ReloginGuestExhausted,
            LauncherExitCodes.ContentRefresh when canRelaunch => LaunchExitAction.RelaunchForContentRefresh,
            LauncherExitCodes.ContentRefresh => LaunchExitAction.ContentRefreshExhausted,
            LauncherExitCodes.UpdateRequired when canRelaunch => LaunchExitAction.RelaunchForUpdate,
            LauncherExitCodes.UpdateRequired => LaunchExitAction.UpdateExhausted,
            _ => LaunchExitAction.Passthrough,
        };
    }
}
