using BrileTec.Shared.Distribution;

namespace BrileTec.Launcher;

/// <summary>Who plays before a launch: local, a signed-in account, or a guest.</summary>
internal static class LauncherIdentityFlow
{
    private const int SignInAttempts = 5;

    /// <summary>
    /// Local and solo targets need no identity; an account session wins over a guest one; guest
    /// play is offered only where the installed client declares it.
    /// </summary>
    public static (IdentityLaunchDecision Decision, LauncherIdentity Identity) Decide(ServerTarget target, InstallLayout layout, string? versionDir)
    {
        if (target.Id is ServersCatalog.LocalTargetId or ServersCatalog.SoloTargetId)
            return (IdentityLaunchDecision.Launch, new LauncherIdentity("local", string.Empty));
        if (LauncherDeviceCode.ReadSession(layout) is { } account)
            return (IdentityLaunchDecision.Launch, new LauncherIdentity("account", account.DisplayName));
        if (!CharacterCatalog.SupportsGuestOnline(versionDir))
            return (IdentityLaunchDecision.SignInRequired, LauncherIdentity.None);
        var guest = new LauncherIdentity("guest", LauncherGuestSession.DefaultDisplayName(layout));
        return LauncherGuestSession.HasLiveSession(layout, TimeSpan.FromDays(7))
            ? (IdentityLaunchDecision.Launch, guest)
            : (IdentityLaunchDecision.GuestMintRequired, guest);
    }

    /// <summary>
    /// Mints a guest session or asks for a pairing code as Decide requires; null when no identity
    /// could be had, the message already shown.
    /// </summary>
    public static async Task<LauncherIdentity?> PrepareAsync(ILauncherView view, InstallLayout layout, string version, string versionDir,
                                                             ServerTarget target, bool askForCode = true, CancellationToken ct = default)
    {
        var (decision, identity) = Decide(target, layout, versionDir);
        if (decision == IdentityLaunchDecision.Launch)
        {
            HandOff(layout, versionDir, identity.Kind);
            return identity;
        }
        if (decision == IdentityLaunchDecision.GuestMintRequired)
        {
            view.Step(LauncherLocalization.Get("launcher.guest.minting"));
            var minted = await LauncherGuestSession.EnsureLiveAsync(layout, version, ct).ConfigureAwait(false);
            if (!minted.Success)
            {
                view.Error(minted.Message!);
                return null;
            }
            return new LauncherIdentity("guest", minted.DisplayName!);
        }
        // The GUI has no text prompt; its own sign-in view takes the code.
        if (!askForCode)
        {
            view.Warn(LauncherLocalization.Get("signIn.requiredForServer"));
            return null;
        }
        view.Info(LauncherLocalization.Get("signIn.requiredForServer"));
        for (var attempt = 0; attempt < SignInAttempts; attempt++)
        {
            var code = view.Ask(LauncherLocalization.Get("gui.signIn.codeLabel") + ": ");
            var outcome = await LauncherDeviceCode.ExchangeAsync(layout, version, code, client: null, ct).ConfigureAwait(false);
            if (outcome.Success)
            {
                view.Success(LauncherLocalization.Format("signIn.welcome", ("name", outcome.DisplayName)));
                return new LauncherIdentity("account", outcome.DisplayName!);
            }
            view.Warn(outcome.Message!);
            if (ct.IsCancellationRequested) break;
        }
        return null;
    }

    /// <summary>
    /// The game reads its session from the version folder; a session kept from before an update
    /// lives only in the state folder, so the chosen identity's files are copied across.
    /// </summary>
    private static void HandOff(InstallLayout layout, string versionDir, string kind)
    {
        string[] names = kind switch
        {
            "account" => [ClientStateFiles.TalnodorSession],
            "guest" => [ClientStateFiles.GuestProfile, ClientStateFiles.GuestSession],
            _ => [],
        };
        foreach (var name in names)
        {
            var source = Path.Combine(layout.StateDir, name);
            if (File.Exists(source)) File.Copy(source, Path.Combine(versionDir, name), overwrite: true);
        }
    }
}
