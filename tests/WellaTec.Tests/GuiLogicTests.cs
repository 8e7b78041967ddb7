/*
 * Exercises the GUI's decision helpers against a throwaway profile folder. Each test instance
 * creates a temp directory, points the launcher's process-wide data paths at it and builds an
 * install layout there. Dispose restores the language and the default paths, then deletes the
 * folder. Tests pass settings and server choices as parsed JSON elements and check what lands in
 * the launcher settings file or in the installed client's settings file. Server-choice tests rely
 * on the unreachable Repo, so channel plans are computed with no manifest, except one test that
 * serves a release from an in-test host.
 */
using System.Text.Json;
using BrileTec.Launcher;

namespace WellaTec.Tests;

/// <summary>What the GUI's intents decide (GuiActions): settings and their refusals, server choice and channel plan, urls.</summary>
public sealed class GuiLogicTests : IDisposable
{
    // Port 1 refuses at once, so every manifest fetch here is offline.
    private const string Repo = "http://127.0.0.1:1/download/aldeto";
    /// <summary>
    /// Resolved once for the whole class, so every test that fetches a manifest through Config hits
    /// the refusing port.
    /// </summary>
    private static readonly ResolvedLauncherConfig Config = new LauncherConfig { Repo = Repo }.Resolve();
    private static readonly ServerTarget Main = new("main", "Main", "127.0.0.1", 7777);
    /// <summary>
    /// Alt differs from Main only by port and its own downloads URL. The ServerRows check expects
    /// Alt on channel "alt" and Main on none.
    /// </summary>
    private static readonly ServerTarget Alt = new("alt", "Alt", "127.0.0.1", 7778, DownloadsBaseUrl: "http://127.0.0.1:1/download/alt");

    /// <summary>
    /// A fresh GUID per instance keeps runs from sharing settings or install folders.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "wellatec-gui-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before any test changes the language, so Dispose can put it back and the refusal
    /// theory can prove it stayed untouched.
    /// </summary>
    private readonly string _language = LauncherLocalization.CurrentLanguage;
    private readonly InstallLayout _layout;

    public GuiLogicTests()
    {
        Directory.CreateDirectory(_dir);
        // This is global state, so Dispose must reset it with an empty argument list or later
        // tests would keep writing into a deleted folder.
        LauncherDataPaths.Configure(["--profile-root", _dir]);
        // Built after Configure, so InstallRoot already points inside the temp folder.
        _layout = new InstallLayout(LauncherDataPaths.InstallRoot);
    }

    public void Dispose()
    {
        // Restored first because the language test switches it to "fr" for the whole process.
        LauncherLocalization.SetLanguage(_language);
        LauncherDataPaths.Configure(Array.Empty<string>());
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Clone detaches the element from its JsonDocument, so it stays valid on its own after Parse.
    /// </summary>
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement.Clone();

    /// <summary>
    /// Marks a version as installed in the minimal form these tests need: an existing version
    /// folder plus the current file naming it. No client binaries are written.
    /// </summary>
    private void Install(InstallLayout layout, string version)
    {
        Directory.CreateDirectory(layout.VersionDir(version));
        File.WriteAllText(layout.CurrentFile, version);
    }

    [Fact]
    public void LauncherSettingsArePersistedAndTheLanguageIsAnnouncedInItsOwnName()
    {
        Assert.True(GuiActions.ApplySetting(_layout, "preferGui", Json("false")).Saved);
        Assert.True(GuiActions.ApplySetting(_layout, "showDevServers", Json("true")).Saved);
        var quiet = GuiActions.ApplySetting(_layout, "useConsoleMenu", Json("true"));
        // The two-field equality pins the toast to null, unlike the language change below, which
        // announces itself.
        Assert.Equal(new SettingResult(true, null), quiet);

        // The raw value has padding, upper case and a region. The test expects it trimmed and
        // reduced to "fr", with the toast naming the language in its own name, "Français".
        var language = GuiActions.ApplySetting(_layout, "language", Json("\" FR-ca \""));
        Assert.True(language.Saved);
        Assert.Equal("fr", LauncherLocalization.CurrentLanguage);
        Assert.Equal(LauncherLocalization.Format("launcher.language.saved", ("language", "Français")), language.Toast);

        var settings = LauncherSettings.Load();
        // All four values must survive together, so each ApplySetting has to keep the keys saved
        // by earlier calls.
        Assert.Equal((false, true, true, "fr"), (settings.PreferGui, settings.ShowDevServers, settings.UseConsoleMenu, settings.Language));
    }

    /// <summary>
    /// Cases: a string where a boolean is expected, a language code that is refused, and a key that
    /// is not a setting at all.
    /// </summary>
    [Theory]
    [InlineData("preferGui", "\"yes\"")]
    [InlineData("language", "\"de\"")]
    [InlineData("theme", "\"dark\"")]
    public void UnknownKeysAndWrongKindsAreRefusedAndNothingIsWritten(string? key, string value)
    {
        var result = GuiActions.ApplySetting(_layout, key, Json(value));
        // Every refusal gives the same saveFailed toast, never creates the settings file, and
        // leaves the current language as it was.
        Assert.Equal(new SettingResult(false, LauncherLocalization.Get("gui.settings.saveFailed")), result);
        Assert.False(File.Exists(LauncherSettings.FilePath));
        Assert.Equal(_language, LauncherLocalization.CurrentLanguage);
    }

    [Fact]
    public void GameSettingsGoToTheInstalledClientsSettingsFile()
    {
        // Nothing installed: no client.settings.json to write.
        Assert.False(GuiActions.ApplySetting(_layout, "renderScale", Json("75")).Saved);

        // Once a version is current, game settings have a client folder whose client.settings.json
        // they can be written into.
        Install(_layout, "1.0.0");
        // The GUI sends a percent. The file stores it as a fraction (75 becomes 0.75), and Read
        // turns it back into 75.
        Assert.True(GuiActions.ApplySetting(_layout, "renderScale", Json("75")).Saved);
        Assert.True(GuiActions.ApplySetting(_layout, "visualQuality", Json("\"quality\"")).Saved);
        // VSync has no key of its own in the file. Turning it off is checked below as
        // FramePacingMode "AdaptiveUncapped".
        Assert.True(GuiActions.ApplySetting(_layout, "vsync", Json("false")).Saved);
        // A string for a boolean is refused, and no Fullscreen key is written, as asserted below.
        Assert.False(GuiActions.ApplySetting(_layout, "fullscreen", Json("\"no\"")).Saved);
        Assert.False(GuiActions.ApplySetting(_layout, "gameLanguage", Json("\"de\"")).Saved);
        // The message carries no value field, and the setting built from it must be refused.
        Assert.False(GuiActions.ApplySetting(_layout, "sfxVolume", GuiActions.Value(Json("""{"type":"setSetting","key":"sfxVolume"}"""))).Saved);

        using var file = JsonDocument.Parse(File.ReadAllText(Path.Combine(_layout.VersionDir("1.0.0"), "client.settings.json")));
        Assert.Equal(0.75, file.RootElement.GetProperty("RenderScale").GetDouble());
        Assert.Equal("Quality", file.RootElement.GetProperty("VisualQualityPreset").GetString());
        Assert.Equal("AdaptiveUncapped", file.RootElement.GetProperty("FramePacingMode").GetString());
        Assert.False(file.RootElement.TryGetProperty("Fullscreen", out _));
        var read = ClientGameSettings.Read(_layout);
        Assert.Equal((75, "Quality", false), (read.RenderScalePercent, read.VisualQuality, read.VSync));
        // Game settings never create the launcher's own settings file.
        Assert.False(File.Exists(LauncherSettings.FilePath));
    }

    [Fact]
    public async Task ChoosingATargetOnAnotherChannelIsRememberedAndPlannedOffline()
    {
        IReadOnlyList<ServerTarget> targets = [Main, Alt];
        // Alt is on another channel, and with no manifest and nothing installed there, the plan is
        // expected to land in the update phase.
        var choice = await GuiActions.ChooseServerAsync(Config, _layout, targets, Main, Json("""{"type":"server","id":"alt"}"""));
        Assert.Equal(Alt, choice.Target);
        Assert.Null(choice.ErrorKey);
        Assert.Equal(new ChannelSwitchPlan(true, "update", "launcher.offlineNothing", false), choice.Plan);
        // The choice is persisted even though the target cannot start yet.
        Assert.Equal("alt", LauncherSettings.Load().ServerTargetId);

        // Installed in the other channel's own folders: offline, it can still start.
        Install(_layout.ForChannel("alt"), "1.0.0");
        // The same request after installing into alt's own layout plans a switch into the ready
        // phase with an offline warning instead.
        choice = await GuiActions.ChooseServerAsync(Config, _layout, targets, Main, Json("""{"type":"server","id":"alt"}"""));
        Assert.Equal(new ChannelSwitchPlan(true, "ready", "launcher.offlineWarn", false), choice.Plan);

        // The same channel, or an unknown id, changes nothing.
        choice = await GuiActions.ChooseServerAsync(Config, _layout, targets, Alt, Json("""{"type":"server","id":"nope"}"""));
        // An unknown id keeps the current target Alt and reports ChannelSwitchPlan.Unchanged.
        Assert.Equal((Alt, ChannelSwitchPlan.Unchanged), (choice.Target, choice.Plan));
        // Rows serialize with camelCase names. The channel is null for Main and "alt" for the
        // target with its own downloads URL.
        var rows = JsonSerializer.Serialize(GuiActions.ServerRows(targets, Repo));
        Assert.Equal("""[{"id":"main","name":"Main","host":"127.0.0.1","port":7777,"staffOnly":false,"channel":null},""" +
                     """{"id":"alt","name":"Alt","host":"127.0.0.1","port":7778,"staffOnly":false,"channel":"alt"}]""", rows);
    }

    [Fact]
    public async Task AChangeOfChannelHandsOnThatChannelsManifest()
    {
        // ReleaseHost answers over HTTP in-process. The with-expression points Alt's downloads at
        // it, so only that channel has a manifest.
        using var host = new ReleaseHost();
        host.Publish(new ClientRelease("2.0.0"));
        var choice = await GuiActions.ChooseServerAsync(Config, _layout, [Main, Alt with { DownloadsBaseUrl = host.Url }], Main,
            Json("""{"type":"server","id":"alt"}"""));
        // The returned manifest is alt's (2.0.0), and since nothing is installed in alt the phase
        // is Update.
        Assert.Equal(("2.0.0", LauncherPhase.Update), (choice.Manifest?.Version, choice.Plan.Phase));
    }

    [Theory]
    [InlineData("80")]
    [InlineData("\"port\"")]
    public async Task InvalidLocalPortsAreRefused(string port)
    {
        // WithLocalTarget appends the local target, listening on 17777 by default.
        IReadOnlyList<ServerTarget> targets = ServersCatalog.WithLocalTarget([Main], 17777);
        var choice = await GuiActions.ChooseServerAsync(Config, _layout, targets, Main, Json($$"""{"type":"server","id":"__local","port":{{port}}}"""));
        // A refused port leaves the target at Main and writes no settings file.
        Assert.Equal(("gui.server.invalidPort", Main), (choice.ErrorKey, choice.Target));
        Assert.False(File.Exists(LauncherSettings.FilePath));
    }

    [Fact]
    public async Task AValidLocalPortIsRememberedAndMovesTheLocalTarget()
    {
        IReadOnlyList<ServerTarget> targets = ServersCatalog.WithLocalTarget([Main], 17777);
        // The port arrives as a JSON string and is still accepted.
        var choice = await GuiActions.ChooseServerAsync(Config, _layout, targets, Main, Json("""{"type":"server","id":"__local","port":"17778"}"""));
        Assert.Null(choice.ErrorKey);
        Assert.Equal((ServersCatalog.LocalTargetId, 17778), (choice.Target.Id, choice.Target.Port));
        // The local target moves to the new port, yet the plan stays Unchanged.
        Assert.Equal(ChannelSwitchPlan.Unchanged, choice.Plan);
        Assert.Equal((17778, ServersCatalog.LocalTargetId), (LauncherSettings.Load().LocalServerPort, LauncherSettings.Load().ServerTargetId));
    }

    [Fact]
    public void ThePlanAndThePhaseFollowTheManifestOfTheWantedChannel()
    {
        var alt = _layout.ForChannel("alt");
        Install(alt, "1.0.0");
        // Installed 1.0.0 against a 1.0.0 manifest plans ready. A 1.1.0 manifest plans update with
        // the last flag set.
        Assert.Equal(new ChannelSwitchPlan(true, "ready", null, false),
            GuiActions.PlanSwitch(null, "alt", alt, new LauncherManifest { Version = "1.0.0" }));
        Assert.Equal(new ChannelSwitchPlan(true, "update", null, true),
            GuiActions.PlanSwitch(null, "alt", alt, new LauncherManifest { Version = "1.1.0" }));
        Assert.Equal(LauncherPhase.Ready, GuiActions.PhaseFor(alt, new LauncherManifest { Version = "1.0.0" }));
        Assert.Equal(LauncherPhase.Update, GuiActions.PhaseFor(alt, new LauncherManifest { Version = "1.1.0" }));
        // With no manifest, an installed layout counts as Ready, and the empty default layout as
        // Update.
        Assert.Equal(LauncherPhase.Ready, GuiActions.PhaseFor(alt, null));
        Assert.Equal(LauncherPhase.Update, GuiActions.PhaseFor(_layout, null));
    }

    [Fact]
    public async Task AnAnsweringPortGivesALatencyAndAClosedOneNone()
    {
        // Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        // The ?? -1 turns a null result into -1, which falls outside 0..2000 and fails the check.
        Assert.InRange(await ServersCatalog.MeasureLatencyAsync(Main with { Port = port }) ?? -1, 0, 2000);
        // After Stop the port refuses connections, and the measurement is expected to be null.
        listener.Stop();
        Assert.Null(await ServersCatalog.MeasureLatencyAsync(Main with { Port = port }));
    }

    /// <summary>
    /// Only an absolute http or https URL passes. A script scheme and a relative path are both
    /// refused.
    /// </summary>
    [Theory]
    [InlineData("https://example.org/leaderboard", true)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("/relative/page", false)]
    public void OnlyAbsoluteHttpAndHttpsUrlsAreOpened(string? url, bool expected)
        => Assert.Equal(expected, GuiActions.IsOpenableUrl(url));
}
