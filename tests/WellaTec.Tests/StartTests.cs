/*
 * Drives the launcher's console start with --no-gui inside a sandboxed profile, checking exit
 * codes and captured output, then tests the rules beneath it: where installs go and whether that
 * is asked, which old versions pruning may delete, how solo characters are listed, which hashes
 * and ids are accepted, how settings round-trip and how byte sizes are written. xUnit builds a new
 * instance for each test, so each test gets a fresh SandboxProfile and has it disposed afterwards,
 * which puts back the console, environment and language it changed.
 */
using System.Text.Json.Nodes;
using BrileTec.Launcher;
using BrileTec.Shared.GameData;
using L = BrileTec.Launcher.LauncherLocalization;

namespace WellaTec.Tests;

/// <summary>The program's start, the first-run install prompt, and the rules they rest on.</summary>
public sealed class StartTests : IDisposable
{
    /// <summary>
    /// Constructed before each test body runs; it already sets the profile root to its Dir, so
    /// settings saved or loaded with no path go there unless a test calls Configure([]).
    /// </summary>
    private readonly SandboxProfile _box = new();

    public void Dispose() => _box.Dispose();

    [Fact]
    public async Task StartWithProfileRootReadsItsSettingsAndKeepsInstallsInside()
    {
        // Saved before Main runs, so Main finds French in the profile's settings file rather than
        // from any prompt.
        LauncherSettings.Save(new LauncherSettings { Language = "fr" });
        // Empty input means any read sees end of input at once, so a prompt here could not be
        // answered.
        _box.UseConsole("");

        // Both the config repo and the accounts address point at a closed port, so no host
        // answers; with nothing available offline the run ends with code 1.
        Assert.Equal(1, await Program.Main(["--no-gui", "--profile-root", _box.Dir]));

        var output = _box.Output;
        Assert.Contains("BrileTec Launcher v1.1.238", output);
        // The remembered language of the profile's settings speaks; the profile is never asked for a folder.
        Assert.Equal("fr", L.CurrentLanguage);
        Assert.Contains(L.Get("launcher.offlineNothing"), output);
        Assert.DoesNotContain(L.Get("launcher.install.chooseWhere"), output);
        // With a profile root the install root is fixed at <root>/install, and the sandbox HOME is
        // never created.
        Assert.Equal(Path.Combine(_box.Dir, "install"), LauncherDataPaths.InstallRoot);
        Assert.False(Directory.Exists(_box.Home));
    }

    [Fact]
    public async Task RelativeProfileRootIsToldNotThrown()
    {
        _box.UseConsole("");
        // A relative root is a usage error: code 2 and a message, not an exception.
        Assert.Equal(2, await Program.Main(["--no-gui", "--profile-root", "relative/profile"]));
        Assert.Contains("--profile-root requires one absolute directory path.", _box.Output);
    }

    /// <summary>
    /// The first answer set types "x", which must draw the retry message, then works through choice
    /// 3 to the custom path and confirms with y; the second takes the default with a blank line and
    /// confirms, giving HOME/data/BrileTec because the sandbox sets XDG_DATA_HOME to HOME/data.
    /// </summary>
    [Theory]
    [InlineData("x\n3\n\n3\n{custom}\ny\n", "custom")]
    [InlineData("\ny\n", "data/BrileTec")]
    public async Task FirstRunAsksWhereToInstallOnceAndRemembersIt(string answers, string folder)
    {
        // Dropping the profile root sends paths back to the HOME and XDG folders, where no install
        // root is remembered yet, so the prompt appears.
        LauncherDataPaths.Configure([]);
        var expected = Path.Combine(_box.Home, folder);
        // {custom} becomes the absolute expected path, so the typed folder and the asserted folder
        // are the same string.
        _box.UseConsole(answers.Replace("{custom}", expected));

        Assert.Equal(1, await Program.Main(["--no-gui"]));

        Assert.Contains(L.Format("launcher.install.installingTo", ("path", expected)), _box.Output);
        // The retry message must appear exactly when the answers begin with the invalid "x".
        Assert.Equal(answers.StartsWith('x'), _box.Output.Contains("Please type 1, 2, or 3."));
        Assert.Equal(expected, LauncherSettings.Load().InstallRoot);
        // Without a profile root the settings file sits under XDG_CONFIG_HOME.
        Assert.StartsWith(Path.Combine(_box.Home, "config"), LauncherSettings.FilePath);

        // Second run with no input: it must not ask again, because the answer was saved to
        // settings.
        _box.UseConsole("");
        Assert.Equal(1, await Program.Main(["--no-gui"]));
        Assert.DoesNotContain(L.Get("launcher.install.chooseWhere"), _box.Output);
        Assert.Equal(expected, InstallLocationPrompt.Resolve().Root);
    }

    [Fact]
    public async Task InputThatCannotBeReadEndsWithTheFatalMessageAndCode()
    {
        LauncherDataPaths.Configure([]);
        // UseConsole comes first so output is captured; only then is input replaced with a reader
        // that throws.
        _box.UseConsole("");
        Console.SetIn(new UnreadableInput());

        Assert.Equal(1, await Program.Main(["--no-gui"]));

        Assert.Contains(L.Get("launcher.fatal"), _box.Output);
        Assert.Contains("Input/output error", _box.Output);
    }

    /// <summary>A terminal this process does not hold: every read fails.</summary>
    private sealed class UnreadableInput : TextReader
    {
        /// <summary>
        /// The exception's message is the text the test expects to find in the output after the
        /// fatal message.
        /// </summary>
        public override string ReadLine() => throw new IOException("Input/output error");
    }

    /// <summary>
    /// Versions 1.0.0 and 1.0.1 are installed, 1.0.0 is spoiled in one way, and installing 1.0.2
    /// runs retention, which reports through the callback either the removal or why 1.0.0 was kept.
    /// </summary>
    [Theory]
    [InlineData("clean", "removed managed version 1.0.0")]
    [InlineData("player data", "retained 1.0.0: Player data present: client.settings.json.")]
    [InlineData("launch hold", "retained 1.0.0: Version is held for a launch.")]
    [InlineData("changed file", "retained 1.0.0: Unrecorded or changed file BrileTec.Client.dll.")]
    [InlineData("noncanonical path", "retained 1.0.0: Noncanonical inventory path.")]
    public void PruneRemovesAnOldVersionOnlyAsItsInventoryAllows(string spoil, string report)
    {
        var layout = _box.Layout;
        var reports = new List<string>();
        var zip = Path.Combine(_box.Dir, "client.zip");
        File.WriteAllBytes(zip, SandboxProfile.Zip(("BrileTec.Client.dll", "dll", 0), ("data/a.txt", "a", 0)));
        // Every version installs from the same zip, which holds a library and one data file.
        void Install(string version) => Installer.InstallZip(layout, version, zip, null, reports.Add);
        Install("1.0.0");
        Install("1.0.1");
        var old = layout.VersionDir("1.0.0");
        IDisposable? hold = null;
        switch (spoil)
        {
            case "player data":
                File.WriteAllText(Path.Combine(old, "client.settings.json"), "{}");
                break;
            case "launch hold":
                // The hold lives until the using at the 1.0.2 install ends, so it spans the prune.
                hold = InstalledVersionRetention.HoldForLaunch(layout, "1.0.0");
                break;
            case "changed file":
                // One added byte makes the library differ from what its inventory recorded.
                File.AppendAllText(Path.Combine(old, "BrileTec.Client.dll"), "!");
                break;
            case "noncanonical path":
                var path = Path.Combine(old, InstalledVersionRetention.InventoryName);
                var inventory = JsonNode.Parse(File.ReadAllText(path))!;
                // The added entry carries a hash of the right length, so only its ".." path breaks
                // the rule.
                inventory["Files"]!["data/../escape.txt"] = new string('0', 64);
                File.WriteAllText(path, inventory.ToJsonString());
                break;
        }

        // using over a null hold is allowed and disposes nothing.
        using (hold) Install("1.0.2");

        Assert.Contains("install retention: " + report, reports);
        // A refusal deletes nothing; current and previous always stay.
        Assert.Equal(spoil != "clean", File.Exists(Path.Combine(old, "data", "a.txt")));
        Assert.True(File.Exists(Path.Combine(layout.VersionDir("1.0.1"), "BrileTec.Client.dll")));
        Assert.Equal("1.0.2", layout.ReadCurrentVersion());
    }

    [Fact]
    public void SoloCharactersAreListedNewestFirstAndMalformedSavesSkipped()
    {
        var root = Path.Combine(_box.Dir, "solo");
        var players = Directory.CreateDirectory(Path.Combine(root, "players")).FullName;
        File.WriteAllText(Path.Combine(players, "a.json"),
            """{"playerId":"p-a","name":"Ann","classId":"mage","level":7,"lastSavedUtc":"2026-01-02T03:04:05Z"}""");
        File.WriteAllText(Path.Combine(players, "b.json"), """{"name":"Bo","level":"high","lastSavedUtc":"2026-03-01T00:00:00Z"}""");
        File.WriteAllText(Path.Combine(players, "broken.json"), """{"name":""");
        File.WriteAllText(Path.Combine(players, "array.json"), """["name"]""");
        File.WriteAllText(Path.Combine(players, "nameless.json"), """{"playerId":"p-x","name":7}""");
        File.WriteAllText(Path.Combine(players, "notes.txt"), """{"name":"Txt"}""");

        // b.json has no playerId, so its id falls back to the file name; its non-numeric level
        // becomes 1 and its missing classId becomes "". broken, array and nameless (name is not a
        // string) are skipped, and notes.txt is never read as a save. b saved later, so it comes
        // first.
        var list = LocalCharacterStore.List(root);

        Assert.Equal(
            [
                new LocalCharacter("local:b", "b", "Bo", "", 1, new DateTime(2026, 3, 1, 0, 0, 0, DateTimeKind.Utc), Path.Combine(players, "b.json")),
                new LocalCharacter("local:a", "p-a", "Ann", "mage", 7, new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), Path.Combine(players, "a.json")),
            ], list);
        // DateTime equality ignores Kind, so the record comparison above cannot prove the time is
        // UTC; this check does.
        Assert.Equal(DateTimeKind.Utc, list[0].LastSavedUtc.Kind);
        // A missing folder gives an empty list, not an exception.
        Assert.Empty(LocalCharacterStore.List(Path.Combine(_box.Dir, "nowhere")));
    }

    [Theory]
    [InlineData(64, 'F', true)]
    [InlineData(63, 'a', false)]
    [InlineData(64, 'g', false)]
    public void StudioBundlesTakeOnlyASha256ContentHash(int length, char digit, bool valid)
    {
        var hash = new string(digit, length);
        // $$ raw string: single braces stay JSON and {{ }} interpolate the id and the hash.
        var package = SandboxProfile.Zip(("envelope.json",
            $$"""{"envelopeVersion":2,"package":{"id":"{{Guid.NewGuid()}}","version":"r1"},"contentHash":"{{hash}}","protocolVersion":1,"schemaVersion":1}""", 0));

        // Uppercase hex is accepted and kept as given; 63 digits or a non-hex 'g' throw on Create.
        if (valid)
            Assert.Equal(hash, StudioBundle.TryRead(StudioBundle.Create(package))!.Manifest.ContentHash);
        else
            Assert.Equal("Invalid Studio package identity.", Assert.Throws<InvalidDataException>(() => StudioBundle.Create(package)).Message);
    }

    [Theory]
    [InlineData(64, 'a', true)]
    [InlineData(64, 'z', false)]
    [InlineData(40, 'a', false)]
    public void LocalWorldsTakeOnlyA64HexCandidateId(int length, char digit, bool valid)
    {
        // The predicate accepts every call, so only the id and name rules can refuse.
        var worlds = new LocalContentProfiles(Path.Combine(_box.Dir, "worlds"), (_, _) => true);
        var id = new string(digit, length);

        // A good id passes to the next rule (the name); a bad one is refused before anything is read.
        if (valid)
            Assert.Equal("invalid_request", worlds.CreateWorld(id, " ", Guid.NewGuid()).Code);
        else
            Assert.Equal("Invalid content identity.", Assert.Throws<InvalidDataException>(() => worlds.CreateWorld(id, "World", Guid.NewGuid())).Message);
    }

    [Fact]
    public void SettingsRoundTripAndAMalformedFileReadsAsDefaults()
    {
        var settings = new LauncherSettings
        {
            InstallRoot = "/games/bt", ShowDevServers = true, PreferGui = false, Language = "tr", UseConsoleMenu = true,
            ServerTargetId = "eu", LocalServerPort = 18000, SelectedCharacterId = "local:a",
        };
        LauncherSettings.Save(settings);

        Assert.Equal(Path.Combine(_box.Dir, "launcher-settings.json"), LauncherSettings.FilePath);
        // Equality here is member by member, so every field set above must survive Save and Load.
        Assert.Equal(settings, LauncherSettings.Load());
        File.WriteAllText(LauncherSettings.FilePath, "{\"installRoot\":");
        // Truncated JSON loads as a default instance rather than throwing.
        Assert.Equal(new LauncherSettings(), LauncherSettings.Load());
    }

    /// <summary>
    /// -1 reads as unknown; 1023 stays in bytes; 1536 / 1024 = 1.5, written as "1.5 KB".
    /// </summary>
    [Theory]
    [InlineData(-1, "unknown")]
    [InlineData(1023, "1023 B")]
    [InlineData(1536, "1.5 KB")]
    public void FormatBytesSaysUnknownForAnUnreadableSize(long bytes, string text)
        => Assert.Equal(text, LauncherUi.FormatBytes(bytes));
}
