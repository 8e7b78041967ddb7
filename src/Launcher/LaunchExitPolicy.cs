namespace BrileTec.Launcher;

internal static class LaunchExitPolicy
{
    public static LaunchExitAction Decide(
        int exitCode,
        bool canRelaunch,
        bool guestRetried,
        string identity)
    {
        // Local sessions pass every exit code through except 67, so they never get relogin or
        // relaunch handling.
        if (identity == "local" && exitCode != 67)
            return LaunchExitAction.Passthrough;
        // Code 64 reissues a guest only once; 65 and 66 relaunch only while canRelaunch allows.
        return exitCode switch
        {
            67 => LaunchExitAction.RestartPreparation,
            64 when !string.Equals(identity, "guest", StringComparison.Ordinal) => LaunchExitAction.ReloginAccount,
            64 when !guestRetried => LaunchExitAction.ReloginGuestRemint,
            64 => LaunchExitAction.ReloginGuestExhausted,
            65 when canRelaunch => LaunchExitAction.RelaunchForContentRefresh,
            65 => LaunchExitAction.ContentRefreshExhausted,
            66 when canRelaunch => LaunchExitAction.RelaunchForUpdate,
            66 => LaunchExitAction.UpdateExhausted,
            _ => LaunchExitAction.Passthrough,
        };
    }
}
