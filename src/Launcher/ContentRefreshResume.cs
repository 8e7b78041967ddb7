namespace BrileTec.Launcher;

/// <summary>
/// Tracks the at-most-one self-update handoff used while repairing channel content.
/// The old process hands its content-refresh arguments to the new launcher.
/// </summary>
internal sealed record ContentRefreshResume(bool IsResume, int Attempt, string? ServerTargetId)
{
    // These arguments are a private two-process handoff, not a public launcher command.
    private const string ResumeArgument = "--content-refresh-resume";
    private const string AttemptArgument = "--content-refresh-attempt";
    private const string ServerTargetArgument = "--server-target";

    public static ContentRefreshResume Parse(string[] args)
    {
        // The flag only marks this process as the relaunched one; the retry count comes from the
        // attempt value.
        var isResume = args.Contains(ResumeArgument, StringComparer.OrdinalIgnoreCase);
        // A missing or unparsable attempt reads as 0, and negative values are clamped to 0.
        var attempt = TryReadValue(args, AttemptArgument, out var attemptValue) &&
                      int.TryParse(attemptValue, out var parsedAttempt)
            ? Math.Max(0, parsedAttempt)
            : 0;
        TryReadValue(args, ServerTargetArgument, out var serverTarget);
        return new(isResume, attempt, string.IsNullOrWhiteSpace(serverTarget) ? null : serverTarget);
    }

    /// <summary>
    /// Allows at most one relaunch: the relaunched process gets attempt 1 and so cannot relaunch
    /// again.
    /// </summary>
    internal bool CanRelaunch => Attempt < 1;

    /// <summary>
    /// Null when no new process started; else the code this process exits with: 0 where the new one has a console of
    /// its own (Windows), else the new one's, which shares this terminal and can read it only while this one waits.
    /// </summary>
    public int? TryRelaunch(bool gui, string? serverTargetOverride = null)
    {
        if (!CanRelaunch || string.IsNullOrWhiteSpace(Environment.ProcessPath)) return null;

        var startInfo = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath)
        {
            UseShellExecute = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        // The new process keeps the same UI mode as this one.
        startInfo.ArgumentList.Add(gui ? "--gui" : "--no-gui");
        startInfo.ArgumentList.Add(ResumeArgument);
        startInfo.ArgumentList.Add(AttemptArgument);
        startInfo.ArgumentList.Add("1");
        // An isolated profile stays isolated in the new process.
        if (LauncherDataPaths.ProfileRoot is { } profileRoot)
        {
            startInfo.ArgumentList.Add("--profile-root");
            startInfo.ArgumentList.Add(profileRoot);
        }

        // A newly queued selector override must win over the pre-update process's own override.
        var serverTarget = string.IsNullOrWhiteSpace(serverTargetOverride) ? ServerTargetId : serverTargetOverride;
        if (!string.IsNullOrWhiteSpace(serverTarget))
        {
            startInfo.ArgumentList.Add(ServerTargetArgument);
            startInfo.ArgumentList.Add(serverTarget);
        }

        // On Windows this reports only whether the process started, not whether the resumed refresh
        // later succeeds.
        using var process = System.Diagnostics.Process.Start(startInfo);
        if (process is null) return null;
        if (OperatingSystem.IsWindows()) return 0;
        process.WaitForExit();
        return process.ExitCode;
    }

    private static bool TryReadValue(string[] args, string name, out string? value)
    {
        value = null;
        // A name in the last position has no value after it and is ignored; the first match wins.
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (!string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) continue;
            value = args[i + 1];
            return true;
        }
        return false;
    }
}
