/*
 * Drives the launcher's console and GUI flows end to end against a local release host that serves
 * published client releases, with a fresh sandbox profile for each test. Cases cover first
 * install, offline start, optional updates, hash failure, repair, launcher self-update staging,
 * the game's exit codes, sign-out requested by the game, the text login menu, and rotation of the
 * run log. Results are checked through the recording view's text, the files left in the install
 * layout, and the game-run.jsonl log. The Flow helper builds a non-GUI flow with no resume
 * arguments unless the test passes some.
 */
using System.Text;
using System.Text.Json;
using BrileTec.Launcher;
using BrileTec.Shared.Diagnostics;
using L = BrileTec.Launcher.LauncherLocalization;

namespace WellaTec.Tests;

/// <summary>The console flow against a download host on 127.0.0.1, the branches it decides, the run log.</summary>
public sealed class FlowTests : IDisposable
{
    private static readonly ServerTarget Target = new("main", "Main", "127.0.0.1", 7777);
    private readonly SandboxProfile _box = new();
    private readonly ReleaseHost _host = new();

    public void Dispose()
    {
        // The host is stopped before the sandbox is torn down.
        _host.Dispose();
        _box.Dispose();
    }

    /// <summary>
    /// Resolves a config whose only setting is the repository URL of the host under test.
    /// </summary>
    private static ResolvedLauncherConfig Config(string repo) => new LauncherConfig { Repo = repo }.Resolve();

    /// <summary>
    /// With no arguments, ContentRefreshResume.Parse describes a first run rather than a relaunch.
    /// </summary>
    private static LauncherFlow Flow(ILauncherView view, string repo, ContentRefreshResume? resume = null)
        => new(view, Config(repo), resume ?? ContentRefreshResume.Parse([]), gui: false);

    [Fact]
    public async Task FirstRunInstallsTheClientAndStartsIt()
    {
        _host.Publish(new ClientRelease("1.0.0"));
        _box.UseConfig(_host.Url);
        // A saved session lets the non-solo target launch without a sign-in prompt.
        _box.SignIn();
        _box.UseConsole("");

        // Program.Main runs the whole console path against the sandbox profile and must return 0.
        Assert.Equal(0, await Program.Main(["--no-gui", "--profile-root", _box.Dir]));

        var layout = _box.Layout;
        var directory = layout.VersionDir("1.0.0");
        Assert.Equal("1.0.0", layout.ReadCurrentVersion());
        Assert.Equal(ClientRelease.Dll, File.ReadAllText(Path.Combine(directory, "BrileTec.Client.dll")));
        // The install identity records the artifact id "a1" of the release that was installed.
        Assert.Equal("a1", ClientInstallIdentity.Read(layout, "1.0.0")!.ArtifactId);
        var output = _box.Output;
        Assert.Contains(L.Format("launcher.installingTo", ("directory", directory)), output);
        Assert.Contains(L.Get("launcher.installComplete"), output);
        Assert.Contains(L.Format("launcher.starting", ("version", "1.0.0")), output);
        // The game ran in its version directory with the catalog's target handed over.
        Assert.Contains("\"Id\":\"main\"", File.ReadAllText(Path.Combine(directory, "handoff.txt")));
        // One game run writes exactly one log line, with the game's exit code.
        var run = Assert.Single(File.ReadAllLines(Path.Combine(_box.Dir, "logs", "game-run.jsonl")));
        Assert.Equal(0, JsonDocument.Parse(run).RootElement.GetProperty("exitCode").GetInt32());
    }

    [Fact]
    public async Task ALiveCatalogThisBuildCannotReadLeavesTheCachedOneInUse()
    {
        _host.Publish(new ClientRelease("1.0.0"));
        var layout = _box.Layout;
        // The catalog bytes the host served first; they are expected to stay in the cache.
        var cached = _host.Files["/servers.json"];
        await ServersCatalog.ResolveAsync(layout, Config(_host.Url));
        // A truncated catalog that cannot be parsed is now served in place of the good one.
        _host.Files["/servers.json"] = """{"schemaVersion":1,"targets":["""u8.ToArray();

        var (targets, _) = await ServersCatalog.ResolveAsync(layout, Config(_host.Url));

        // The target still comes from the catalog cached on the first resolve, and the cache file
        // is not overwritten.
        Assert.Equal(("Main", "127.0.0.1"), (targets[0].Name, targets[0].Host));
        Assert.Equal(cached, File.ReadAllBytes(Path.Combine(layout.CacheDir, "servers.json")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task OfflineStartsTheInstalledVersionElseStops(bool installed)
    {
        var layout = _box.Layout;
        if (installed)
        {
            Directory.CreateDirectory(layout.Root);
            File.WriteAllText(layout.CurrentFile, "1.0.0");
        }
        var view = new RecordingFlowView();

        // ClosedUrl points the flow at an address where nothing answers, so it works offline. It
        // starts the installed version if one is recorded, and otherwise stops with exit code 1.
        var prepared = await Flow(view, SandboxProfile.ClosedUrl()).PrepareAsync(layout, Target);

        Assert.Equal(installed ? null : 1, prepared.ExitCode);
        Assert.Equal(installed ? "1.0.0" : null, prepared.Version);
        Assert.Contains(L.Get("launcher.offlineWarn"), view.Text);
        Assert.Contains(L.Get(installed ? "launcher.offlineStart" : "launcher.offlineRetry"), view.Text);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AnOptionalUpdateIsInstalledOnlyWhenAccepted(bool accept)
    {
        var layout = _box.Layout;
        _host.Publish(new ClientRelease("1.0.0"));
        // The first prepare installs 1.0.0 so that 1.1.0 arrives as an update.
        Assert.Equal("1.0.0", (await Flow(new RecordingFlowView(), _host.Url).PrepareAsync(layout, Target)).Version);
        // A non-mandatory release is installed only if the view's answer accepts it.
        _host.Publish(new ClientRelease("1.1.0", Mandatory: false));
        var view = new RecordingFlowView { Answer = accept };

        var prepared = await Flow(view, _host.Url).PrepareAsync(layout, Target);

        var expected = accept ? "1.1.0" : "1.0.0";
        Assert.Equal(expected, prepared.Version);
        Assert.Equal(expected, layout.ReadCurrentVersion());
        // Declining leaves no 1.1.0 folder, and the skip message is shown.
        Assert.Equal(accept, Directory.Exists(layout.VersionDir("1.1.0")));
        Assert.Equal(!accept, view.Text.Contains(L.Get("launcher.skippingOptional")));
    }

    [Fact]
    public async Task AZipThatFailsItsHashInstallsNothing()
    {
        var layout = _box.Layout;
        // The digest served for the zip does not match its contents. The check fails and leaves no
        // current version, version folder or cached zip.
        _host.Publish(new ClientRelease("1.0.0") { ServedSha256 = new string('0', 64) });
        var view = new RecordingFlowView();

        var prepared = await Flow(view, _host.Url).PrepareAsync(layout, Target);

        Assert.Equal(1, prepared.ExitCode);
        Assert.Contains(L.Get("launcher.integrityFailed"), view.Text);
        Assert.Null(layout.ReadCurrentVersion());
        Assert.False(Directory.Exists(layout.VersionDir("1.0.0")));
        Assert.False(File.Exists(Installer.CachedClientZipPath(layout, "1.0.0")));
    }

    [Theory]
    [InlineData("0.9.0", false, "version", "launcher.repairSkippedVersion")]
    [InlineData("1.0.0", true, "hash", "launcher.repairSkippedHash")]
    public async Task RepairIsSkippedForAnotherVersionOrArchive(string repairVersion, bool otherArchive, string reason, string key)
    {
        var release = new ClientRelease("1.0.0");
        _host.Publish(release);
        _host.Files["/repair-manifest.json"] =
            Encoding.UTF8.GetBytes(release.RepairJson(repairVersion, otherArchive ? new string('0', 64) : null));
        // The client manifest is fetched directly so it can be handed to RepairAsync.
        var manifest = (await ManifestFetch.FetchClientManifestAsync(_host.Url + "/latest-version.json"))!;
        var view = new RecordingFlowView();

        var report = await Flow(view, _host.Url).RepairAsync(_box.Layout, Config(_host.Url), manifest, "1.0.0");

        Assert.Equal(("skipped", reason), (report.State, report.Reason));
        Assert.Contains(L.Format(key, ("latest", repairVersion), ("installed", "1.0.0")), view.Text);
    }

    [Fact]
    public async Task ANewContentHashRepairsADamagedFileAndTheManagedContentAndRewritesTheIdentity()
    {
        var layout = _box.Layout;
        _host.Publish(new ClientRelease("1.0.0", ContentHash: "c1"));
        await Flow(new RecordingFlowView(), _host.Url).PrepareAsync(layout, Target);
        var dll = Path.Combine(layout.VersionDir("1.0.0"), "BrileTec.Client.dll");
        // Damages one installed file and adds an extra one under the managed game data folder.
        File.WriteAllText(dll, "damaged");
        var obsolete = Path.Combine(layout.VersionDir("1.0.0"), "BrileTec", "GameData", "Phase1", "obsolete.json");
        File.WriteAllText(obsolete, "[]");
        // The same version is published with a new content hash, which triggers a repair on the
        // next prepare.
        _host.Publish(new ClientRelease("1.0.0", ContentHash: "c2"));
        var view = new RecordingFlowView();

        var prepared = await Flow(view, _host.Url).PrepareAsync(layout, Target);

        Assert.Equal((null, "1.0.0"), (prepared.ExitCode, prepared.Version));
        // The count is 2: the damaged dll and the extra file.
        Assert.Contains(L.Format("launcher.repairNeeded", ("count", 2), ("version", "1.0.0")), view.Text);
        Assert.Contains(L.Get("launcher.repairComplete"), view.Text);
        Assert.Equal(ClientRelease.Dll, File.ReadAllText(dll));
        Assert.False(File.Exists(obsolete));
        Assert.Equal("c2", ClientInstallIdentity.Read(layout, "1.0.0")!.ContentHash);

        // Once neither current nor previous, the repaired version is pruned as any other.
        foreach (var version in new[] { "1.1.0", "1.2.0" })
        {
            _host.Publish(new ClientRelease(version));
            await Flow(view, _host.Url).PrepareAsync(layout, Target);
        }
        Assert.False(Directory.Exists(layout.VersionDir("1.0.0")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ALauncherUpdateIsStagedOnlyFromAVerifiedZipThenStopsAtTheSwapHereAndTheFlowGoesOn(bool required)
    {
        var release = new ClientRelease("1.0.0");
        _host.Publish(release);
        // The launcher zip holds a single entry, "WellaTec", with the text "new launcher".
        var zip = SandboxProfile.Zip(("WellaTec", "new launcher", 0));
        _host.Files["/launcher"] = zip;
        // Required: the client manifest asks for a newer launcher. Available: only the launcher manifest offers one,
        // and its zip fails the hash it names.
        var sha256 = required ? Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(zip)) : new string('0', 64);
        _host.Files["/launcher-manifest.json"] = Encoding.UTF8.GetBytes($$"""{"launcherVersion":"9.0.0","sha256":"{{sha256}}"}""");
        // Splices minLauncherVersion into the client manifest by dropping its closing brace and
        // appending the field.
        if (required) _host.Files["/latest-version.json"] = Encoding.UTF8.GetBytes(release.LatestJson.TrimEnd('}') + ""","minLauncherVersion":"9.0.0"}""");
        // In the available case the offer is accepted, so both cases go on to download the zip.
        var view = new RecordingFlowView { Answer = !required };

        var prepared = await Flow(view, _host.Url).PrepareAsync(_box.Layout, Target);

        Assert.Contains(L.Format("launcher.selfUpdating", ("version", "9.0.0")), view.Text);
        // Both cases report a failed self-update: the available case fails the hash, and the
        // required case stops at the swap.
        Assert.Contains(L.Get("launcher.selfUpdateFailed"), view.Text);
        var launcher = Path.Combine(_box.Layout.Root, "launcher");
        // The staging folder and swap script exist only when the zip passed its hash.
        Assert.Equal(required, File.Exists(Path.Combine(launcher, "staging", "WellaTec")));
        Assert.Equal(required, File.Exists(Path.Combine(launcher, "swap.cmd")));
        // Either way, the flow goes on to start the installed 1.0.0.
        Assert.Equal((null, "1.0.0"), (prepared.ExitCode, prepared.Version));
    }

    [Theory]
    [InlineData(65, 65, "launcher.contentRefreshExhausted")]
    [InlineData(66, 66, "launcher.updateRequiredExhausted")]
    [InlineData(67, null, null)]
    [InlineData(3, 3, null)]
    public async Task TheGamesExitCodeDecidesWhatTheLauncherDoes(int exit, int? expected, string? key)
    {
        _host.Publish(new ClientRelease("1.0.0"));
        var prepared = await Flow(new RecordingFlowView(), _host.Url).PrepareAsync(_box.Layout, Target);
        _box.SignIn();
        // The game then exits with this code, as the run log check at the end of the test
        // confirms.
        File.WriteAllText(Path.Combine(_box.Layout.VersionDir("1.0.0"), "exit-code"), exit.ToString());
        var view = new RecordingFlowView();
        // The relaunched process (attempt 1) may not relaunch again, so no process is spawned here.
        var resumed = ContentRefreshResume.Parse(["--content-refresh-resume", "--content-refresh-attempt", "1"]);

        Assert.Equal(expected, await Flow(view, _host.Url, resumed).PlayAsync(prepared));

        Assert.Contains(L.Format("launcher.starting", ("version", "1.0.0")), view.Text);
        if (key is not null) Assert.Contains(L.Get(key), view.Text);
        var run = Assert.Single(File.ReadAllLines(Path.Combine(_box.Dir, "logs", "game-run.jsonl")));
        Assert.Equal(exit, JsonDocument.Parse(run).RootElement.GetProperty("exitCode").GetInt32());
    }

    [Fact]
    public async Task InTheGuiASignOutAskedByTheGameKeepsTheWindowOpenForANewCode()
    {
        _host.Publish(new ClientRelease("1.0.0"));
        _box.SignIn();
        var view = new RecordingFlowView();
        var flow = new LauncherFlow(view, Config(_host.Url), ContentRefreshResume.Parse([]), gui: true);
        var prepared = await flow.PrepareAsync(_box.Layout, Target);
        var exitCode = Path.Combine(_box.Layout.VersionDir("1.0.0"), "exit-code");
        // Exit code 64 from the game makes Play sign out and return Relogin.
        File.WriteAllText(exitCode, "64");

        Assert.Equal(LauncherExitCodes.Relogin, await flow.PlayAsync(prepared));
        Assert.Contains(L.Get("launcher.signingOut"), view.Text);
        Assert.Null(LauncherDeviceCode.ReadSession(_box.Layout));
        // Signed out, Play stops at the sign-in; after a new code it launches again.
        Assert.Equal(1, await flow.PlayAsync(prepared));
        Assert.Contains(L.Get("signIn.requiredForServer"), view.Text);
        _box.SignIn();
        File.Delete(exitCode);
        // After a new sign-in, Play launches again. The log holds two runs because the attempt
        // that stopped at the sign-in never started the game.
        Assert.Equal(0, await flow.PlayAsync(prepared));
        Assert.Equal(2, File.ReadAllLines(Path.Combine(_box.Dir, "logs", "game-run.jsonl")).Length);
    }

    [Fact]
    public async Task TheGuisTextLoginMenuAsksForThePairingCodeInTheConsole()
    {
        _host.Publish(new ClientRelease("1.0.0"));
        // A second local host answers every exchange with a token for Ann.
        using var accounts = new ReleaseHost { Handle = (_, body) => (200, """{"token":"tok","displayName":"Ann"}""") };
        Environment.SetEnvironmentVariable(AccountsService.UrlVariable, accounts.Url + "/");
        // With the console menu setting on, the GUI flow reads the pairing code from the console.
        LauncherSettings.Save(LauncherSettings.Load() with { UseConsoleMenu = true });
        _box.UseConsole("AB3DEF\n");
        var flow = new LauncherFlow(new RecordingFlowView(), Config(_host.Url), ContentRefreshResume.Parse([]), gui: true);

        Assert.Equal(0, await flow.PlayAsync(await flow.PrepareAsync(_box.Layout, Target)));

        Assert.Contains(L.Format("signIn.welcome", ("name", "Ann")), _box.Output);
        Assert.Equal("Ann", LauncherDeviceCode.ReadSession(_box.Layout)?.DisplayName);
    }

    [Fact]
    public void TheRunLogRotatesAtItsBoundOverFileCountFilesAndRefusesLinks()
    {
        var directory = Path.Combine(_box.Dir, "logs");
        // A 256-byte bound means each rotated file holds a single event.
        var log = new WorkflowDiagnosticLog(directory, "game-run", maximumBytes: 256);
        // Twelve events, run0 to run11, are more than the file count can keep, so the oldest are
        // dropped.
        for (var i = 0; i < 12; i++)
            log.Append(new WorkflowLogEvent(DateTimeOffset.UnixEpoch, "run" + i, "launcher", "game.exit", "passed", i, 0));

        string File(int index) => Path.Combine(directory, index == 0 ? "game-run.jsonl" : $"game-run.{index}.jsonl");
        // Rotation keeps exactly FileCount files.
        Assert.Equal(WorkflowDiagnosticLog.FileCount, Directory.GetFiles(directory).Length);
        for (var i = 0; i < WorkflowDiagnosticLog.FileCount; i++)
        {
            // One event fits under 256 bytes, two do not: each file holds one, newest in the live file.
            var line = Assert.Single(System.IO.File.ReadAllLines(File(i)));
            Assert.Equal("run" + (11 - i), JsonDocument.Parse(line).RootElement.GetProperty("correlationId").GetString());
        }

        var elsewhere = Path.Combine(_box.Dir, "elsewhere.jsonl");
        System.IO.File.WriteAllText(elsewhere, "");
        System.IO.File.Delete(File(0));
        // The live log file is replaced by a symbolic link to another file.
        System.IO.File.CreateSymbolicLink(File(0), elsewhere);
        // Appending through the link throws, and the linked file stays empty.
        Assert.Throws<IOException>(() => log.Append(new WorkflowLogEvent(DateTimeOffset.UnixEpoch, "x", "launcher", "game.exit", "passed")));
        Assert.Equal("", System.IO.File.ReadAllText(elsewhere));
    }
}
