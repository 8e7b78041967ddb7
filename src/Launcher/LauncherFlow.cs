/*
 * Runs the launcher from start to finish, with RunAsync looping between PrepareAsync and
 * PlayAsync. PrepareAsync picks a server target and its channel, fetches that channel's client
 * manifest, may start a launcher self-update, and then installs or repairs the client. It returns
 * a LaunchPreparation that holds either an exit code or the version to play. PlayAsync prepares an
 * identity, starts the game, and maps its exit code to an action: sign in again, mint a new guest
 * session, relaunch, stop, or return null to run preparation again. All steps share the view, the
 * resolved config, the resume state, the gui flag and the optional Phase callback.
 */
using System.Diagnostics;
using BrileTec.Shared.Diagnostics;
using L = BrileTec.Launcher.LauncherLocalization;

namespace BrileTec.Launcher;

/// <summary>What preparation left ready to launch: a version of the chosen target's channel, or an exit code.</summary>
internal sealed record LaunchPreparation(int? ExitCode, InstallLayout Layout, ServerTarget Target, string? Version,
                                         LauncherManifest? Manifest);

/// <summary>The result of one verify-and-repair pass, for the console and the GUI's verify view.</summary>
internal sealed record RepairReport(string State, int FilesTotal, int BadCount, int RepairedCount, string? Reason = null);

/// <summary>
/// The launcher flow shared by the console and the GUI: server target and channel, launcher
/// self-update, client update check, download and install, content repair, launch and what the
/// game's exit code asks. It speaks to the user only through <see cref="ILauncherView"/>.
/// </summary>
internal sealed class LauncherFlow(ILauncherView view, ResolvedLauncherConfig config, ContentRefreshResume resume, bool gui)
{
    /// <summary>Receives the <see cref="LauncherPhase"/> of each step; the GUI posts it to the page.</summary>
    public Action<string>? Phase { get; init; }

    /// <summary>
    /// A fixed loopback target on the catalog's default local port. ResolveTargetsAsync offers it
    /// only when the installed client has an embedded server. PlayAsync points it at the local
    /// character folder through an environment variable.
    /// </summary>
    public static ServerTarget SoloTarget { get; } =
        new(ServersCatalog.SoloTargetId, "Solo", "127.0.0.1", ServersCatalog.DefaultLocalPort, LabelKey: "gui.server.solo");

    public async Task<int> RunAsync(InstallLayout baseLayout)
    {
        // A failure marker from an earlier self-update swap only produces a warning before the
        // first preparation; it does not stop the launch.
        if (SelfUpdate.ConsumeFailureMarker(baseLayout) is { } detail)
            view.Warn(L.Format("launcher.selfUpdateSwapFailed", ("detail", detail)));
        // Each pass prepares and then plays. The loop repeats only when PlayAsync returns null,
        // and the repeat calls PrepareAsync with no chosen target, so the target is resolved again
        // from the catalog, settings and resume state.
        while (true)
        {
            var prepared = await PrepareAsync(baseLayout);
            // A non-null code ends the launcher without playing: 1 when offline with nothing
            // installed or when a full install failed, and 0 after a self-update swap was started.
            if (prepared.ExitCode is { } stop) return stop;
            // Null asks for preparation again (exit code 67).
            if (await PlayAsync(prepared) is { } code) return code;
        }
    }

    /// <summary>
    /// The catalog's targets, with the local development target for staff, and the chosen one:
    /// the resumed process's target, then the remembered one, then the catalog default.
    /// </summary>
    public async Task<(IReadOnlyList<ServerTarget> Targets, ServerTarget Target)> ResolveTargetsAsync(InstallLayout baseLayout)
    {
        // The catalog gives both the list of targets and the id to fall back to when nothing else
        // matches.
        var (targets, defaultId) = await ServersCatalog.ResolveAsync(baseLayout, config);
        var settings = LauncherSettings.Load();
        // The local development target is added when dev mode is on or the user chose to see dev
        // servers, using the port from the user's settings.
        if (ServersCatalog.DevModeEnabled || settings.ShowDevServers)
            targets = ServersCatalog.WithLocalTarget(targets, settings.LocalServerPort);
        // The Solo check reads the current version from the base layout, not from a channel
        // layout, because no target has been chosen yet.
        var installed = baseLayout.ReadCurrentVersion();
        if (installed is not null && LocalCharacterStore.HasEmbeddedServerArtifact(baseLayout.VersionDir(installed)))
            targets = [.. targets, SoloTarget];
        // The first match wins. For example, if the resumed process's target id is not in the
        // list, the id remembered in settings is tried next, then the catalog default, then the
        // first target in the list.
        var target = targets.FirstOrDefault(t => t.Id == resume.ServerTargetId)
                     ?? targets.FirstOrDefault(t => t.Id == settings.ServerTargetId)
                     ?? targets.FirstOrDefault(t => t.Id == defaultId)
                     ?? targets[0];
        return (targets, target);
    }

    /// <summary>The target's channel: its own manifest endpoints and install folders.</summary>
    public (ResolvedLauncherConfig Channel, InstallLayout Layout) ForTarget(InstallLayout baseLayout, ServerTarget target)
        => (config.ForChannel(target.DownloadsBaseUrl),
            baseLayout.ForChannel(ServersCatalog.ResolveChannelKey(target.DownloadsBaseUrl, config.Repo)));

    /// <summary>Steps 3 to 8: target, channel, manifests, self-update, update decision, install or repair.</summary>
    public async Task<LaunchPreparation> PrepareAsync(InstallLayout baseLayout, ServerTarget? chosen = null, bool channelChanged = false)
    {
        // A caller that already holds a target, such as a GUI choice, skips resolution.
        chosen ??= (await ResolveTargetsAsync(baseLayout)).Target;
        // From here on, the installed version, the manifests and the version folders all come from
        // the target's channel. Only the self-update uses the base layout.
        var (channel, layout) = ForTarget(baseLayout, chosen);
        LaunchPreparation Result(int? exit, string? version, LauncherManifest? manifest = null)
            => new(exit, layout, chosen, version, manifest);

        Phase?.Invoke(LauncherPhase.Update);
        view.Section(L.Get("launcher.checkingUpdates"));
        // This is the version installed in this channel only; another channel's install does not
        // count.
        var installed = layout.ReadCurrentVersion();
        view.Info(installed is null ? L.Get("launcher.installedNone") : L.Format("launcher.installedVersion", ("version", installed)));
        // Null means that both the manifest address and its mirror failed.
        var manifest = await FetchClientManifestAsync(channel);
        if (manifest is null)
        {
            view.Warn(L.Get("launcher.offlineWarn"));
            // When offline, an installed version is launched without a manifest, so the
            // preparation's Manifest stays null and no update or repair is tried.
            if (installed is not null)
            {
                view.Info(L.Get("launcher.offlineStart"));
                return Result(null, installed);
            }
            view.Error(L.Get("launcher.offlineNothing"));
            view.Info(L.Get("launcher.offlineRetry"));
            // With no manifest and nothing installed, there is nothing to run, so the launcher
            // exits with 1.
            return Result(1, null);
        }

        // A started swap returns exit code 0 so this process ends and the swap can replace the
        // launcher.
        if (await SelfUpdateAsync(baseLayout, manifest)) return Result(0, installed, manifest);

        // The decision weighs the installed version, the recorded install identity, the manifest
        // and whether the channel just changed.
        var decision = LauncherUpdateDecision.Resolve(installed, ClientInstallIdentity.Read(layout, installed), manifest, channelChanged);
        view.Info(L.Format("launcher.latest", ("version", manifest.Version)));
        if (decision.Reason != LauncherUpdateReason.None)
            view.Info(L.Format("launcher.updateSummary", ("reason", ReasonText(decision.Reason)), ("download", DownloadText(decision))));
        // Only an optional upgrade asks the user. Declining keeps the installed version and also
        // skips any content repair.
        if (decision.Plan == LaunchPlan.OptionalUpgrade && !view.Confirm(L.Format("launcher.updateNow", ("version", manifest.Version))))
        {
            view.Info(L.Get("launcher.skippingOptional"));
            return Result(null, installed, manifest);
        }
        // After a full install, the manifest's version becomes the one to play. A failed install
        // returns exit code 1, with the old installed version kept in the record.
        if (decision.DownloadKind == LauncherDownloadKind.FullClient)
            return await InstallAsync(layout, channel, manifest) ? Result(null, manifest.Version, manifest) : Result(1, installed, manifest);
        // A resumed process was asked for fresh content, so it repairs even when versions agree.
        if (installed is not null && (decision.DownloadKind == LauncherDownloadKind.ContentRepair || resume.IsResume))
            await RepairAsync(layout, channel, manifest, installed);
        // The repair report is ignored here, so play goes on with the installed version even when
        // repair was skipped, offline or failed.
        return Result(null, installed, manifest);
    }

    /// <summary>The channel's client manifest, from its mirror when the first address fails; null when offline.</summary>
    public async Task<LauncherManifest?> FetchClientManifestAsync(ResolvedLauncherConfig channel)
    {
        // The resumed process asks past every cache for the manifest the game just rejected.
        var manifest = await ManifestFetch.FetchClientManifestAsync(channel.ManifestUrl, noCache: resume.IsResume);
        // The mirror is tried only when its address differs, ignoring case, so the same URL is not
        // fetched twice.
        if (manifest is null && !string.Equals(channel.ManifestMirrorUrl, channel.ManifestUrl, StringComparison.OrdinalIgnoreCase))
            manifest = await ManifestFetch.FetchClientManifestAsync(channel.ManifestMirrorUrl, noCache: resume.IsResume);
        return manifest;
    }

    /// <summary>True when the swap script was started and the launcher must exit.</summary>
    private async Task<bool> SelfUpdateAsync(InstallLayout baseLayout, LauncherManifest manifest)
    {
        // The launcher manifest comes from the base config, not the channel, and may be null.
        // Missing values are passed to Classify as empty strings.
        var self = await ManifestFetch.FetchLauncherManifestAsync(config.LauncherManifestUrl);
        var kind = SelfUpdateDecision.Classify(Program.LauncherVersion, manifest.MinLauncherVersion ?? "", self?.LauncherVersion ?? "");
        // The version shown to the user prefers the launcher manifest's version, then the
        // channel's minimum launcher version.
        var version = self?.LauncherVersion ?? manifest.MinLauncherVersion ?? "";
        // Only None, or an Available update the user declines, skips the update. Any other kind
        // goes ahead without asking.
        if (kind == SelfUpdateKind.None ||
            (kind == SelfUpdateKind.Available && !view.Confirm(L.Format("launcher.selfUpdateAvailable", ("version", version)))))
            return false;
        Phase?.Invoke(LauncherPhase.SelfUpdating);
        view.Step(L.Format("launcher.selfUpdating", ("version", version)));
        try
        {
            // True means the swap script was started. False falls through to the warning below.
            if (await SelfUpdate.ApplyAsync(baseLayout, config, self))
            {
                view.Success(L.Get("launcher.selfUpdated"));
                return true;
            }
        }
        catch (Exception ex)
        {
            // Starting the swap script needs cmd.exe; elsewhere the update stops here, staged.
            LauncherLog.Write("self-update failed: " + ex.Message);
            // The user sees the raw exception message as well as the log entry.
            view.Info(ex.Message);
        }
        // Reached both when ApplyAsync returns false and when it throws; the launcher then carries
        // on with its current version.
        view.Warn(L.Get("launcher.selfUpdateFailed"));
        return false;
    }

    /// <summary>The verified zip (cached or downloaded), the staged install, cache pruning.</summary>
    public async Task<bool> InstallAsync(InstallLayout layout, ResolvedLauncherConfig channel, LauncherManifest manifest)
    {
        // A manifest without a hash passes an empty string to the zip check.
        var zip = await EnsureZipAsync(layout, channel, manifest, manifest.Sha256 ?? "");
        if (zip is null) return false;
        var directory = layout.VersionDir(manifest.Version);
        Phase?.Invoke(LauncherPhase.Installing);
        view.Step(L.Format("launcher.installingTo", ("directory", directory)));
        // The install gets a callback that writes the manifest's install identity into the staged
        // folder it is handed, so the identity is written along with the files.
        Installer.InstallZip(layout, manifest.Version, zip,
            staged => ClientInstallIdentity.WriteDirectory(staged, manifest), LauncherLog.Write);
        view.Success(L.Get("launcher.installComplete"));
        // Pruning runs only after a successful install and keeps the zip just used.
        Installer.PruneCacheExcept(layout, zip);
        return true;
    }

    /// <summary>
    /// Install and repair both use this method. It returns the verified zip's path, or null after
    /// it has shown the error.
    /// </summary>
    private async Task<string?> EnsureZipAsync(InstallLayout layout, ResolvedLauncherConfig channel, LauncherManifest manifest, string sha256)
    {
        // An asset URL in the manifest takes priority over the channel's default client URL.
        var url = string.IsNullOrWhiteSpace(manifest.AssetUrl) ? channel.ClientAssetUrl : manifest.AssetUrl;
        // The callback is where the phase switches to Downloading. It warns first when a cached
        // zip was found bad.
        var result = await ClientZipCache.EnsureVerifiedZipAsync(url, Installer.CachedClientZipPath(layout, manifest.Version), sha256,
            new ViewProgress(view), resume.IsResume, beforeDownload: cachedWasBad =>
            {
                if (cachedWasBad) view.Warn(L.Get("launcher.cachedZipBad"));
                Phase?.Invoke(LauncherPhase.Downloading);
                view.Step(L.Format("launcher.downloading", ("version", manifest.Version)));
            });
        // The progress bar is closed whatever the outcome, before any message is printed.
        view.ProgressBarDone();
        // A cached zip skips the verify messages. Download and integrity failures return null. Any
        // other outcome counts as a downloaded, verified zip.
        switch (result.Outcome)
        {
            case ClientZipOutcome.Cached:
                view.Info(L.Get("launcher.usingCachedZip"));
                return result.ZipPath;
            case ClientZipOutcome.DownloadFailed:
                view.Error(L.Format("launcher.downloadFailed", ("message", result.Error)));
                return null;
            case ClientZipOutcome.IntegrityFailed:
                view.Info(L.Get("launcher.verifying"));
                view.Error(L.Get("launcher.integrityFailed"));
                return null;
            default:
                view.Info(L.Get("launcher.verifying"));
                view.Success(L.Get("launcher.downloadVerified"));
                return result.ZipPath;
        }
    }

    /// <summary>Verify the installed files against the repair manifest and restore what differs.</summary>
    public async Task<RepairReport> RepairAsync(InstallLayout layout, ResolvedLauncherConfig channel, LauncherManifest manifest, string installed)
    {
        // The phase is Verifying during the scan and switches to Repairing only when files differ.
        Phase?.Invoke(LauncherPhase.Verifying);
        view.Section(L.Get("launcher.repairing"));
        try
        {
            // The manifest's own repair address takes priority over the channel's. A resumed
            // process bypasses caches.
            var repair = await ManifestFetch.FetchRepairManifestAsync(
                string.IsNullOrWhiteSpace(manifest.RepairManifestUrl) ? channel.RepairManifestUrl : manifest.RepairManifestUrl,
                noCache: resume.IsResume);
            if (repair is null)
            {
                view.Warn(L.Get("launcher.offlineWarn"));
                return new("offline", 0, 0, 0);
            }
            // A repair manifest for another version is not applied, and the report gives "version"
            // as the reason.
            if (!Repair.ManifestAppliesToVersion(installed, repair))
            {
                view.Warn(L.Format("launcher.repairSkippedVersion", ("latest", repair.Version), ("installed", installed)));
                return new("skipped", repair.Files.Count, 0, 0, "version");
            }
            // The repair hash must be present and equal the client manifest's hash, ignoring case.
            // The zip fetched below is verified against this hash, so both manifests must describe
            // the same archive.
            if (string.IsNullOrWhiteSpace(repair.Sha256) || !string.Equals(repair.Sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                view.Warn(L.Get("launcher.repairSkippedHash"));
                return new("skipped", repair.Files.Count, 0, 0, "hash");
            }
            var directory = layout.VersionDir(installed);
            // The first scan reports its progress to the view. The check after the restore runs
            // without a progress bar.
            var corrupted = Repair.FindCorruptedFiles(directory, repair, new ViewProgress(view));
            view.ProgressBarDone();
            if (corrupted.Count > 0)
            {
                Phase?.Invoke(LauncherPhase.Repairing);
                view.Step(L.Format("launcher.repairNeeded", ("count", corrupted.Count), ("version", installed)));
                var zip = await EnsureZipAsync(layout, channel, manifest, repair.Sha256);
                if (zip is null) return new("failed", repair.Files.Count, corrupted.Count, 0, "download");
                // Only the files found corrupted are taken from the zip.
                Repair.RestoreFilesFromZip(directory, zip, corrupted, repair);
                Installer.PruneCacheExcept(layout, zip);
                // A second scan confirms the restore. For example, with 5 corrupted files and 1
                // still bad, the view shows 4 of 5 repaired and the state is "failed".
                var left = Repair.FindCorruptedFiles(directory, repair).Count;
                if (left > 0)
                {
                    view.Warn(L.Format("launcher.repairPartial", ("repaired", corrupted.Count - left), ("total", corrupted.Count)));
                    return new("failed", repair.Files.Count, corrupted.Count, corrupted.Count - left);
                }
            }
            // The installed files now are the manifest's release, so its identity is recorded, and the inventory keeps what the repair wrote.
            ClientInstallIdentity.Write(layout, manifest);
            // The inventory records the restored files, the identity file and the repair
            // manifest's lock file.
            InstalledVersionRetention.RecordRepair(layout, installed, [.. corrupted, ClientInstallIdentity.FileName, ManagedContentRepair.LockFile(repair)],
                LauncherLog.Write);
            view.Success(L.Get("launcher.repairComplete"));
            // For example, a scan that finds no bad files gives "clean" with 0 bad and 0 repaired.
            return new(corrupted.Count > 0 ? "repaired" : "clean", repair.Files.Count, corrupted.Count, corrupted.Count);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The bar is closed here too, since the exception may have come in the middle of a
            // scan.
            view.ProgressBarDone();
            view.Warn(L.Format("launcher.repairFailed", ("message", ex.Message)));
            // The exception message becomes the report's reason, and all counts are zero.
            return new("failed", 0, 0, 0, ex.Message);
        }
    }

    /// <summary>
    /// Steps 9 and 10: identity, launch, wait, and what the exit code asks. Returns the launcher's
    /// exit code, or null when preparation must run again.
    /// </summary>
    public async Task<int?> PlayAsync(LaunchPreparation prepared)
    {
        // Version is taken as non-null. The offline and optional-skip paths carry the installed
        // version, and a full install carries the manifest's version.
        var (layout, target, version) = (prepared.Layout, prepared.Target, prepared.Version!);
        // The flag starts false on each PlayAsync call and is passed to the exit policy, so it
        // knows whether a guest re-mint has already been tried.
        var guestRetried = false;
        while (true)
        {
            // Paths and identity are worked out again on each pass, because a sign-out or a
            // re-mint continues the loop.
            var versionDir = layout.VersionDir(version);
            var executable = ClientExecutable(versionDir);
            // With no client executable, the launcher exits with 1 and gives a reinstall hint.
            if (!File.Exists(executable))
            {
                view.Error(L.Format("launcher.clientNotFound", ("path", executable)));
                view.Info(L.Get("launcher.reinstallHint"));
                return 1;
            }
            // The GUI asks for a pairing code only through its text login menu (useConsoleMenu); else its sign-in view takes it.
            var consoleMenu = gui && LauncherSettings.Load().UseConsoleMenu;
            // Sign-in moves to a console prompt only in the GUI, with the text menu enabled, and
            // when the identity check says sign-in is required.
            var askInConsole = consoleMenu && LauncherIdentityFlow.Decide(target, layout, versionDir).Decision == IdentityLaunchDecision.SignInRequired;
            // Codes are asked for in the console launcher or in that console case; otherwise the
            // GUI's own view handles sign-in. A null identity exits with 1.
            if (await LauncherIdentityFlow.PrepareAsync(askInConsole ? ConsoleView.Open() : view, layout, version, versionDir, target,
                    askForCode: !gui || askInConsole) is not { } identity) return 1;
            // Environment variables on ProcessStartInfo apply only when UseShellExecute is false.
            var start = new ProcessStartInfo(executable) { WorkingDirectory = versionDir, UseShellExecute = false };
            // The chosen target is passed to the client in a serialized environment variable.
            start.Environment[ServersCatalog.ClientHandoffVariable] = ServersCatalog.SerializeClientHandoff(target);
            if (target.Id == ServersCatalog.LocalTargetId) ServersCatalog.ConfigureLocalLaunch(start, target, layout.StateDir);
            if (target.Id == ServersCatalog.SoloTargetId && LocalCharacterStore.ResolveRoot() is { } soloRoot)
                start.Environment["ALDETO_FILE_PERSISTENCE_DIR"] = soloRoot;
            // Null means the game could not start, which maps to exit code 1.
            var code = await RunGameAsync(layout, version, start);
            if (code is null) return 1;

            // The policy weighs the game's exit code, whether a relaunch is allowed, the
            // guest-retry flag and the kind of identity.
            switch (LaunchExitPolicy.Decide(code.Value, resume.CanRelaunch, guestRetried, identity.Kind))
            {
                case LaunchExitAction.ReloginAccount:
                    view.Step(L.Get("launcher.signingOut"));
                    // The saved session is deleted from both the state folder and this version's
                    // folder.
                    LauncherDeviceCode.SignOut(layout, version);
                    // Without the text menu the GUI stays open with the game's code, for its sign-in view.
                    if (gui && !consoleMenu) return code;
                    // The next pass prepares the identity again, now with no saved session.
                    continue;
                case LaunchExitAction.ReloginGuestRemint:
                    // The flag is set before minting, so the next rejection reaches the policy as
                    // a retry that has already happened.
                    guestRetried = true;
                    LauncherGuestSession.ClearSession(layout, version);
                    view.Step(L.Get("launcher.guest.minting"));
                    // A failed mint shows its message and returns the game's code.
                    if ((await LauncherGuestSession.MintAsync(layout, version)) is { Success: false } failed)
                    {
                        view.Error(failed.Message!);
                        return code;
                    }
                    continue;
                case LaunchExitAction.ReloginGuestExhausted:
                    view.Error(L.Get("launcher.guest.rejected"));
                    return code;
                case LaunchExitAction.RelaunchForContentRefresh:
                    view.Info(L.Get("launcher.contentRefreshRelaunch"));
                    // When TryRelaunch returns null, the game's code is returned as the
                    // launcher's.
                    return resume.TryRelaunch(gui, target.Id) ?? code;
                case LaunchExitAction.RelaunchForUpdate:
                    view.Info(L.Get("launcher.updateRequiredRelaunch"));
                    return resume.TryRelaunch(gui, target.Id) ?? code;
                case LaunchExitAction.ContentRefreshExhausted:
                    view.Error(L.Get("launcher.contentRefreshExhausted"));
                    return code;
                case LaunchExitAction.UpdateExhausted:
                    view.Error(L.Get("launcher.updateRequiredExhausted"));
                    return code;
                case LaunchExitAction.RestartPreparation:
                    // Null sends RunAsync back to PrepareAsync.
                    return null;
                default:
                    return code;
            }
        }
    }

    /// <summary>The game client's executable in a version folder.</summary>
    public static string ClientExecutable(string versionDir)
        => Path.Combine(versionDir, OperatingSystem.IsWindows() ? "BrileTec.Client.exe" : "BrileTec.Client");

    /// <summary>Starts the game under a launch hold, waits for it, and logs the run; null when it could not start.</summary>
    public async Task<int?> RunGameAsync(InstallLayout layout, string version, ProcessStartInfo start)
    {
        Phase?.Invoke(LauncherPhase.Launching);
        // The hold is released when the method returns, after the game has exited or failed to
        // start.
        using var hold = InstalledVersionRetention.HoldForLaunch(layout, version, LauncherLog.Write);
        view.Step(L.Format("launcher.starting", ("version", version)));
        // The stopwatch measures from just before the start to the exit.
        var clock = Stopwatch.StartNew();
        Process? process;
        try
        {
            // Process.Start can return null, and both that and the caught exceptions lead to
            // returning null below.
            process = Process.Start(start);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            process = null;
            LauncherLog.Write("start failed: " + ex.Message);
            view.Error(L.Format("launcher.startFailed", ("message", ex.Message)));
        }
        if (process is null) return null;
        using (process)
        {
            // The wait has no cancellation, so the launcher stays here until the game exits.
            await process.WaitForExitAsync();
            var code = process.ExitCode;
            LauncherLog.Write("game exited with " + code + " after " + clock.ElapsedMilliseconds + " ms");
            try
            {
                // Each run adds one event with a new id, marked "passed" only for exit code 0.
                new WorkflowDiagnosticLog(Path.Combine(LauncherDataPaths.LocalRoot, "logs"), "game-run").Append(new WorkflowLogEvent(
                    DateTimeOffset.UtcNow, Guid.NewGuid().ToString("N"), "launcher", "game.exit", code == 0 ? "passed" : "failed",
                    clock.ElapsedMilliseconds, code));
            }
            catch (IOException ex)
            {
                // A failure writing the diagnostic log is only logged, so the exit code is still
                // returned.
                LauncherLog.Write("diagnostic log: " + ex.Message);
            }
            // The phase returns to Ready after every exit, whatever the code.
            Phase?.Invoke(LauncherPhase.Ready);
            return code;
        }
    }

    /// <summary>
    /// Maps a reason to a localization key suffix. For example, GameVersionUpgrade gives
    /// "launcher.updateReason.gameUpgrade", and an unlisted reason gives "none".
    /// </summary>
    private static string ReasonText(LauncherUpdateReason reason) => L.Get("launcher.updateReason." + reason switch
    {
        LauncherUpdateReason.FirstInstallation => "firstInstall",
        LauncherUpdateReason.GameVersionUpgrade => "gameUpgrade",
        LauncherUpdateReason.MinimumClientEnforcement => "required",
        LauncherUpdateReason.ChannelSwitch => "channelSwitch",
        LauncherUpdateReason.SameVersionArtifactChange => "rebuild",
        LauncherUpdateReason.ContentOnlyRepair => "contentRepair",
        LauncherUpdateReason.LauncherSelfUpdate => "launcher",
        LauncherUpdateReason.IntegrityRepair => "integrity",
        _ => "none",
    });

    /// <summary>
    /// A size is shown only for full client and launcher downloads; a content repair shows no size.
    /// </summary>
    private static string DownloadText(LauncherUpdateDecision decision) => decision.DownloadKind switch
    {
        LauncherDownloadKind.FullClient => L.Format("launcher.updateDownload.full", ("size", LauncherUi.FormatBytes(decision.DownloadSizeBytes))),
        LauncherDownloadKind.ContentRepair => L.Get("launcher.updateDownload.content"),
        LauncherDownloadKind.Launcher => L.Format("launcher.updateDownload.launcher", ("size", LauncherUi.FormatBytes(decision.DownloadSizeBytes))),
        _ => L.Get("launcher.updateDownload.none"),
    };

    /// <summary>Reports progress on the caller's thread, so the bar is drawn in order.</summary>
    internal sealed class ViewProgress(ILauncherView view) : IProgress<double>
    {
        /// <summary>
        /// Each value goes straight to ProgressBar, with no scaling or clamping here.
        /// </summary>
        public void Report(double value) => view.ProgressBar(value);
    }
}
