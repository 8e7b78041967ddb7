namespace BrileTec.Launcher;

using System;

/// <summary>Pure decision for a channel switch: which phase the shell should sit in,
/// and which toast explains an offline outcome.</summary>
internal sealed record ChannelSwitchPlan(bool Changed, string Phase, string? ToastKey, bool AnnounceDecision)
{
    public static ChannelSwitchPlan Resolve(string currentChannelKey, string wantedChannelKey, bool manifestAvailable,
        bool installed, LaunchPlan? plan, bool decisionHasReason, bool announce)
    {
        if (string.Equals(currentChannelKey, wantedChannelKey, StringComparison.Ordinal))
            return Unchanged;

        // Without a manifest the phase rests only on local install state, and the decision is
        // never announced because none was made.
        if (!manifestAvailable)
        {
            // Offline: nothing was proven. Say so only when the user asked directly (`announce`); a silent
            // refresh must not produce a toast the user never asked for.
            return new ChannelSwitchPlan(true, installed ? "ready" : "update",
                announce ? (installed ? "launcher.offlineWarn" : "launcher.offlineNothing") : null, false);
        }

        // Only a plan proven UpToDate shows "ready"; a null or any other plan falls back to
        // "update".
        return new ChannelSwitchPlan(true, plan == LaunchPlan.UpToDate ? "ready" : "update", null,
            announce && decisionHasReason);
    }

    /// <summary>The wanted channel is already the current one; nothing changes.</summary>
    public static readonly ChannelSwitchPlan Unchanged = new(false, "", null, false);
}
