/*
 * Runs the Windows launcher window. RunAsync builds the shell and starts the web view from the
 * content folder beside the executable; if that fails it returns null so the caller can use the
 * console. LoopAsync then waits for one intent at a time and passes it to HandleAsync, which
 * switches on the intent's type and calls GuiActions, the flow or a library helper, then posts the
 * results back. The handlers update the chosen target, its layout, the last manifest and the
 * loaded character rows, and the Post methods read that state, so a handler must update it before
 * posting. Intents are handled strictly one after another; only the server pings post from
 * background tasks.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Text.Json;
using L = BrileTec.Launcher.LauncherLocalization;

namespace BrileTec.Launcher;

/// <summary>
/// The Windows GUI: starts <see cref="WebViewUi"/> on the bundled page, posts the launcher's state
/// on <c>ready</c>, then reads the page's intents until the window closes. Each intent has one
/// handler; what it decides lives in <see cref="GuiActions"/> and the flow, so this only reads,
/// calls and posts.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class GuiShell
{
    /// <summary>
    /// Owned by the shell: RunAsync disposes it through its using, on every exit path.
    /// </summary>
    private readonly WebViewUi _ui = new();
    private readonly ResolvedLauncherConfig _config;
    private readonly ContentRefreshResume _resume;
    private readonly InstallLayout _baseLayout;
    private readonly LauncherFlow _flow;
    /// <summary>
    /// Empty until PostInitialStateAsync resolves the targets on the page's ready intent.
    /// </summary>
    private IReadOnlyList<ServerTarget> _targets = [];
    private ServerTarget _target = LauncherFlow.SoloTarget;
    /// <summary>
    /// Starts as the base layout and is replaced by the chosen target's layout each time the target
    /// changes; most posts and actions read it.
    /// </summary>
    private InstallLayout _layout;
    /// <summary>
    /// Null until fetched or when the service was out of reach; PhaseFor then treats an existing
    /// install as ready.
    /// </summary>
    private LauncherManifest? _manifest;
    /// <summary>
    /// The rows last posted; character actions only act on ids found here.
    /// </summary>
    private IReadOnlyList<CharacterRow> _characters = [];
    /// <summary>
    /// Raised by a server choice that changed channel, passed to the next preparation and cleared
    /// once preparation succeeds.
    /// </summary>
    private bool _channelChanged;
    /// <summary>
    /// Reset before each play and raised by OnPhase, so it tells whether the game reached Ready
    /// during the current run.
    /// </summary>
    private bool _gameRan;

    private GuiShell(ResolvedLauncherConfig config, ContentRefreshResume resume, InstallLayout baseLayout)
    {
        (_config, _resume, _baseLayout, _layout) = (config, resume, baseLayout, baseLayout);
        // Routes every phase the flow reports through OnPhase, which also keeps track of whether
        // the game ran.
        _flow = new LauncherFlow(_ui, config, resume, gui: true) { Phase = OnPhase };
    }

    /// <summary>The launcher's exit code, or null when the window could not start (the caller falls back to the console).</summary>
    public static async Task<int?> RunAsync(ResolvedLauncherConfig config, ContentRefreshResume resume, InstallLayout baseLayout)
    {
        var shell = new GuiShell(config, resume, baseLayout);
        using var ui = shell._ui;
        try
        {
            // Waits until the page has loaded and reported ready. Any failure, from missing
            // content to a timeout, lands in the catch below.
            await ui.StartAsync(Path.Combine(AppContext.BaseDirectory, "content"));
        }
        catch (Exception ex)
        {
            // Missing content, no WebView2 runtime, a failed navigation or no ready in time: the console takes over.
            LauncherLog.Write("gui could not start: " + ex.Message);
            return null;
        }
        // The banner is only shown once the window is up; the console fallback never reaches this
        // line.
        ui.Banner(Program.LauncherVersion, config.Repo);
        return await shell.LoopAsync();
    }

    private async Task<int> LoopAsync()
    {
        using var stop = new CancellationTokenSource();
        while (true)
        {
            var next = _ui.NextIntentAsync(stop.Token);
            // Races the pending read against the window closing, so closing the window ends the
            // launcher with 0 even while no intent arrives.
            if (await Task.WhenAny(next, _ui.Closed) != next)
            {
                // Cancels the read that is still pending before leaving the loop.
                stop.Cancel();
                return 0;
            }
            // A null intent ends the launcher with 0.
            if (await next is not { } intent) return 0;
            try
            {
                if (await HandleAsync(intent) is { } code) return code;
            }
            catch (Exception ex)
            {
                // A failing handler is logged and shown as fatal, but the loop keeps reading
                // intents, so the window stays usable.
                LauncherLog.Write("gui intent failed: " + ex);
                _ui.Fatal(ex);
            }
        }
    }

    /// <summary>One handler per <see cref="HostIntent"/> value; a code ends the launcher with it.</summary>
    private async Task<int?> HandleAsync(JsonElement intent)
    {
        // An unknown or missing type matches no case, is ignored and returns null.
        switch (GuiActions.Str(intent, "type"))
        {
            case HostIntent.Ready:
                await PostInitialStateAsync();
                // A relaunched process was asked for fresh content: it prepares and plays again at once.
                return _resume.IsResume ? await PlayAsync() : null;
            case HostIntent.Play:
                return await PlayAsync();
            case HostIntent.Verify:
                await VerifyAsync();
                break;
            case HostIntent.Server:
                await ChooseServerAsync(intent);
                break;
            case HostIntent.SignIn:
                await SignInAsync(GuiActions.Str(intent, "code"));
                break;
            case HostIntent.SignOut:
                // Sign-out receives the installed version, which is null when nothing is
                // installed.
                LauncherDeviceCode.SignOut(_layout, _layout.ReadCurrentVersion());
                _ui.Toast(L.Get("launcher.signingOut"));
                await PostIdentityAsync();
                break;
            case HostIntent.ResetGuest:
                // With no installed version, the reset receives an empty string.
                LauncherGuestSession.ResetIdentity(_layout, _layout.ReadCurrentVersion() ?? string.Empty);
                await PostIdentityAsync();
                break;
            case HostIntent.SelectCharacter:
                LauncherCharacters.Select(GuiActions.Str(intent, "id"));
                // Re-posts the rows already loaded with the new selection, without fetching again.
                PostCharacters(false);
                break;
            case HostIntent.DeleteCharacter:
                await CharacterActionAsync(GuiActions.Str(intent, "id"), remove: true);
                break;
            case HostIntent.CancelDeletion:
                await CharacterActionAsync(GuiActions.Str(intent, "id"), remove: false);
                break;
            case HostIntent.RefreshCharacters:
                await PostCharactersAsync();
                break;
            case HostIntent.OpenUrl:
                // Only an absolute http or https address is opened; anything else is dropped
                // silently.
                if (GuiActions.IsOpenableUrl(GuiActions.Str(intent, "url")))
                    Open(GuiActions.Str(intent, "url")!);
                break;
            case HostIntent.OpenFolder:
                // The folder is created first so that opening it also works before anything is
                // installed.
                Directory.CreateDirectory(_baseLayout.Root);
                Open(_baseLayout.Root);
                break;
            case HostIntent.SetSetting:
                await SetSettingAsync(GuiActions.Str(intent, "key"), GuiActions.Value(intent));
                break;
            case HostIntent.ImportStudio:
                // A cancelled picker returns null and nothing is imported.
                if (await _ui.PickStudioBundleAsync() is { } bundle)
                    ShowWorldResult(Worlds().Import(bundle));
                break;
            case HostIntent.CreateWorld:
                // Missing fields arrive as empty strings or Guid.Empty. Each result, success or
                // not, is toasted and the studio rows are reposted.
                ShowWorldResult(Worlds().Create(GuiActions.Str(intent, "candidateId") ?? string.Empty,
                    GuiActions.Str(intent, "name") ?? string.Empty, RequestId(intent)));
                break;
            case HostIntent.UpgradeWorld:
                ShowWorldResult(Worlds().Upgrade(GuiActions.Id(intent, "profileId") ?? Guid.Empty,
                    GuiActions.Str(intent, "candidateId") ?? string.Empty, GuiActions.Id(intent, "revision") ?? Guid.Empty, RequestId(intent)));
                break;
            case HostIntent.RestoreWorld:
                ShowWorldResult(Worlds().Restore(GuiActions.Id(intent, "profileId") ?? Guid.Empty,
                    GuiActions.Id(intent, "checkpointId") ?? Guid.Empty, GuiActions.Id(intent, "revision") ?? Guid.Empty, RequestId(intent)));
                break;
            case HostIntent.PlayWorld:
                // The page's phase callback is passed along, so the world's run shows its own
                // phases.
                ShowWorldResult(await Worlds().PlayAsync(_ui, GuiActions.Id(intent, "profileId") ?? Guid.Empty,
                    GuiActions.Id(intent, "revision") ?? Guid.Empty, _ui.PostPhase));
                // After the world's run, the phase of the official install is restored from the
                // current layout and the cached manifest.
                _ui.PostPhase(GuiActions.PhaseFor(_layout, _manifest));
                break;
            case HostIntent.ReturnOfficial:
                // No local world stays selected: the page is back on the official servers and phase.
                PostStudio();
                // Posts the same rows as PostServers but starts no new pings.
                _ui.PostServers(GuiActions.ServerRows(_targets, _config.Repo), _target.Id);
                _ui.PostPhase(GuiActions.PhaseFor(_layout, _manifest));
                break;
            case HostIntent.OpenStudio:
                // An isolated profile keeps its editor installs inside the profile too.
                var (opened, message) = await StudioLauncher.OpenAsync(_ui, _manifest,
                    LauncherDataPaths.IsIsolated ? Path.Combine(LauncherDataPaths.LocalRoot, "Studio", "installations") : null);
                // The toast level follows whether the editor opened.
                _ui.Toast(message, opened ? "info" : "error");
                break;
        }
        return null;
    }

    /// <summary>
    /// Anything that needs the chosen target comes after ResolveTargetsAsync has set the targets,
    /// target and layout. The manifest fetch comes last, so the version is posted twice: first
    /// without the manifest's version and size, then with them.
    /// </summary>
    private async Task PostInitialStateAsync()
    {
        // A failed self-update leaves a marker that is read here and turned into a warning.
        if (SelfUpdate.ConsumeFailureMarker(_baseLayout) is { } detail)
            _ui.Warn(L.Format("launcher.selfUpdateSwapFailed", ("detail", detail)));
        _ui.PostI18n(L.CurrentLanguage, L.GuiTable());
        PostSettings();
        (_targets, _target) = await _flow.ResolveTargetsAsync(_baseLayout);
        // The layout must follow the resolved target before any identity, settings or studio post
        // reads it.
        _layout = _flow.ForTarget(_baseLayout, _target).Layout;
        PostServers();
        PostVersion();
        await PostIdentityAsync();
        PostGameSettings();
        PostStudio();
        _manifest = await FetchManifestAsync();
        PostVersion();
        // Until this line the page has no phase from the launcher.
        _ui.PostPhase(GuiActions.PhaseFor(_layout, _manifest));
    }

    /// <summary>Prepare, then play; a restart asks for preparation again. Once the game has run, the launcher ends with the flow's code, as the console does.</summary>
    private async Task<int?> PlayAsync()
    {
        while (true)
        {
            // Each pass prepares again, so after a restart the content is checked again before
            // play.
            var prepared = await _flow.PrepareAsync(_baseLayout, _target, _channelChanged);
            if (prepared.ExitCode is { } stop)
            {
                // 0: the launcher's own update was started and this process must give way.
                if (stop == 0) return 0;
                // Any other exit code from preparation keeps the window open; the phase is
                // recomputed and null keeps the loop going.
                _ui.PostPhase(GuiActions.PhaseFor(_layout, _manifest));
                return null;
            }
            // Cleared only after preparation succeeds, so a failed preparation retries the channel
            // change next time.
            _channelChanged = false;
            // Keeps the previous manifest when preparation returns none.
            _manifest = prepared.Manifest ?? _manifest;
            PostVersion();
            _gameRan = false;
            // A null code means a restart was asked for, so the loop prepares again.
            var code = await _flow.PlayAsync(prepared);
            if (code is null) continue;
            // A sign-out asked by the game (64) keeps the window open for a new code.
            if (_gameRan && code != LauncherExitCodes.Relogin) return code;
            _ui.PostPhase(GuiActions.PhaseFor(_layout, _manifest));
            await PostIdentityAsync();
            return null;
        }
    }

    /// <summary>The flow's phases go to the page; the flow reports Ready only after the game exited.</summary>
    private void OnPhase(string phase)
    {
        // The |= keeps the flag raised for the rest of the run once Ready was seen.
        _gameRan |= phase == LauncherPhase.Ready;
        _ui.PostPhase(phase);
    }

    private async Task VerifyAsync()
    {
        // Shows the check as running at 0 progress before the repair pass starts.
        _ui.PostVerify("running", 0);
        var report = await GuiActions.VerifyAsync(_flow, _baseLayout, _target);
        // The final state is posted at 100 with the report's counts and reason.
        _ui.PostVerify(report.State, 100, report.FilesTotal, report.FilesTotal, report.RepairedCount, report.BadCount, report.Reason);
        // The phase is recomputed from the layout and the cached manifest after the pass.
        _ui.PostPhase(GuiActions.PhaseFor(_layout, _manifest));
    }

    private async Task ChooseServerAsync(JsonElement intent)
    {
        var choice = await GuiActions.ChooseServerAsync(_config, _baseLayout, _targets, _target, intent);
        // A refusal such as an invalid port only gives a warning; the chosen target and layout
        // stay as they were.
        if (choice.ErrorKey is { } error)
        {
            _ui.Toast(L.Get(error), "warn");
            return;
        }
        (_targets, _target) = (choice.Targets, choice.Target);
        _layout = _flow.ForTarget(_baseLayout, _target).Layout;
        // The |= keeps a pending channel change until PlayAsync prepares, even if later choices
        // report no change.
        _channelChanged |= choice.Plan.Changed;
        PostServers();
        if (choice.Plan.Changed)
        {
            // Replaced only on a channel change; null here means the new channel's manifest was
            // unreachable.
            _manifest = choice.Manifest;
            _ui.PostPhase(choice.Plan.Phase);
            // Version, game settings and studio rows depend on the layout, so they are reposted
            // for the new channel.
            PostVersion();
            PostGameSettings();
            PostStudio();
        }
        if (choice.Plan.ToastKey is { } toast) _ui.Toast(L.Get(toast), "warn");
        // Identity and characters depend on the target, so they are reposted after any choice.
        await PostIdentityAsync();
    }

    private async Task SignInAsync(string? code)
    {
        // The page shows the working state while the code is exchanged.
        _ui.PostSignIn("working", L.Get("gui.signIn.working"));
        var outcome = await LauncherDeviceCode.ExchangeAsync(_layout, _layout.ReadCurrentVersion(), code);
        if (outcome.Success)
            _ui.PostSignIn("ok", L.Format("signIn.welcome", ("name", outcome.DisplayName)));
        else
            _ui.PostSignIn("error", outcome.Message ?? L.Get("signIn.failed"));
        // Passing false keeps the welcome message from being replaced by the plain account name.
        if (outcome.Success) await PostIdentityAsync(signInState: false);
    }

    private async Task CharacterActionAsync(string? id, bool remove)
    {
        // An id not found among the loaded rows is ignored.
        var row = _characters.FirstOrDefault(r => r.Id == id);
        if (row is null) return;
        // Local solo rows are deleted on this PC; online rows only ask the server.
        var message = !remove ? await LauncherCharacters.CancelDeletionAsync(_layout, row.ServerId)
            : row.Identity == "local" ? LauncherCharacters.DeleteLocal(row.Id!)
            : await LauncherCharacters.RequestDeletionAsync(_layout, row.ServerId);
        // The error level is chosen by comparing the message with the localized failure text, the
        // one text the character actions return on failure.
        _ui.Toast(message, message == L.Get("launcher.characters.actionFailed") ? "error" : "info");
        await PostCharactersAsync();
    }

    private async Task SetSettingAsync(string? key, JsonElement value)
    {
        var result = GuiActions.ApplySetting(_layout, key, value);
        if (result.Toast is { } toast) _ui.Toast(toast, result.Saved ? "info" : "error");
        // A saved language changes every translated text, so everything that carries text is
        // posted again.
        if (key == "language" && result.Saved)
        {
            _ui.PostI18n(L.CurrentLanguage, L.GuiTable());
            PostServers();
            PostVersion();
            PostStudio();
            await PostIdentityAsync();
        }
        // Showing or hiding development servers changes the target list, so the targets are
        // resolved again and the layout follows the target they yield.
        if (key == "showDevServers" && result.Saved)
        {
            (_targets, _target) = await _flow.ResolveTargetsAsync(_baseLayout);
            _layout = _flow.ForTarget(_baseLayout, _target).Layout;
            PostServers();
        }
        // Both settings panels are always posted again, also after a refusal, so the page shows
        // the stored values.
        PostSettings();
        PostGameSettings();
    }

    private async Task PostIdentityAsync(bool signInState = true)
    {
        // A signed-in account comes first. Otherwise the identity flow decides between a required
        // sign-in and guest play.
        if (LauncherDeviceCode.ReadSession(_layout) is { } account)
        {
            _ui.PostAccount("online", account.DisplayName);
            // With signInState false the sign-in panel is left as the caller posted it.
            if (signInState) _ui.PostSignIn("ok", account.DisplayName);
        }
        // Guest play is read from the installed client: with none installed yet nothing says a sign-in is needed.
        else if (VersionDir() is { } versionDir
            && LauncherIdentityFlow.Decide(_target, _layout, versionDir).Decision == IdentityLaunchDecision.SignInRequired)
        {
            _ui.PostAccount("none", string.Empty);
            if (signInState) _ui.PostSignIn("none", L.Get("signIn.requiredForServer"));
        }
        else
        {
            _ui.PostAccount("guest", LauncherGuestSession.DefaultDisplayName(_layout));
            if (signInState) _ui.PostSignIn("none");
        }
        // Every identity post also reloads the characters, since the rows depend on the identity.
        await PostCharactersAsync();
    }

    private async Task PostCharactersAsync()
    {
        // Posts the rows already loaded as loading, then the fresh rows with the offline flag.
        PostCharacters(true);
        var (rows, offline) = await LauncherCharacters.LoadAsync(_layout, VersionDir(), _target);
        _characters = rows;
        PostCharacters(false, offline);
    }

    private void PostCharacters(bool loading, bool offline = false)
        => _ui.PostCharacters(CharacterCatalog.ToPayload(_characters), LauncherSettings.Load().SelectedCharacterId, loading, offline);

    private void PostSettings()
    {
        var settings = LauncherSettings.Load();
        _ui.PostSettings(settings.PreferGui, L.CurrentLanguage, settings.ShowDevServers, settings.UseConsoleMenu);
    }

    private void PostServers()
    {
        // Each ping runs as a discarded task and posts whenever it finishes, possibly after a
        // newer list was posted.
        _ui.PostServers(GuiActions.ServerRows(_targets, _config.Repo), _target.Id);
        // Pings only decorate the list; each posts when it answers or times out.
        foreach (var target in _targets)
            _ = Task.Run(async () => _ui.PostPing(target.Id, await ServersCatalog.MeasureLatencyAsync(target)));
    }

    /// <summary>
    /// Missing values go out as empty strings or 0: no installed version, or no manifest.
    /// </summary>
    private void PostVersion()
        => _ui.PostVersion(Program.LauncherVersion, _layout.ReadCurrentVersion() ?? string.Empty, _manifest?.Version ?? string.Empty,
            _manifest?.SizeBytes ?? 0, _baseLayout.Root, _config.Repo);

    /// <summary>The installed version's folder of the chosen target, or null when none is installed.</summary>
    private string? VersionDir() => _layout.ReadCurrentVersion() is { } version ? _layout.VersionDir(version) : null;

    /// <summary>
    /// Read from the current layout's client, so the values follow the chosen target.
    /// </summary>
    private void PostGameSettings() => _ui.PostGameSettings(ClientGameSettings.ToPayload(ClientGameSettings.Read(_layout)));

    /// <summary>
    /// A new instance on each call, over the current layout, so a change of target reaches the
    /// world actions.
    /// </summary>
    private LocalWorlds Worlds() => new(_layout);

    private void PostStudio()
    {
        var (worlds, candidates) = Worlds().Rows();
        _ui.PostStudio(worlds, candidates);
    }

    private void ShowWorldResult(LocalProfileResult result)
    {
        _ui.Toast(result.Message, result.Success ? "info" : "error");
        PostStudio();
    }

    /// <summary>
    /// Fetches the manifest for the chosen target's channel.
    /// </summary>
    private Task<LauncherManifest?> FetchManifestAsync() => _flow.FetchClientManifestAsync(_flow.ForTarget(_baseLayout, _target).Channel);

    /// <summary>The page's request id makes a repeated click a replay; a missing one makes a new request.</summary>
    private static Guid RequestId(JsonElement intent) => GuiActions.Id(intent, "requestId") ?? Guid.NewGuid();

    private static void Open(string target)
    {
        try
        {
            // The shell opens the address or folder; the process handle, when one is returned, is
            // released at once.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A failed open is only logged; the page gets no message.
            LauncherLog.Write("open failed: " + ex.Message);
        }
    }
}
