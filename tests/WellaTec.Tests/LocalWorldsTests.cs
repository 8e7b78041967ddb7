/*
 * Drives local world management and Studio opening against a sandbox profile. Helpers build
 * gameplay packages as zips, wrap them into Studio bundles and import them as candidates. The
 * tests then create, upgrade, restore and play worlds through a fresh LocalWorlds for each call,
 * so every step reads back what earlier steps left on disk. A shell script installed as version
 * 1.0.0 acts as the client: it validates content and records its game arguments. A second group
 * serves Studio release zips carrying file-hash manifests from ReleaseHost and checks that
 * StudioLauncher installs, selects and starts only releases that verify.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using BrileTec.Launcher;
using BrileTec.Shared.GameData;
using Talnodor.AldetoEditor.Studio;

namespace WellaTec.Tests;

/// <summary>Local worlds from Studio bundles and Open Studio, with a stand-in client script and an in-test release host.</summary>
public sealed class LocalWorldsTests : IDisposable
{
    /// <summary>
    /// The three bit groups are owner, group and other permissions. Executable lets everyone run
    /// the file, while Plain drops every execute bit.
    /// </summary>
    private const UnixFileMode Executable = (UnixFileMode)0b111_101_101, Plain = (UnixFileMode)0b110_100_100;
    // Validation rejects content whose items mention "reject"; a game run records its arguments and exits with 7.
    private const string ClientScript = "#!/bin/sh\nif [ \"$1\" = --validate-content ]; then ! grep -q reject \"$2/items.json\"; exit $?; fi\n" +
                                        "printf '%s\\n' \"$@\" > args.txt\nexit 7\n";
    /// <summary>
    /// The sandbox owns the temp profile folder and its install layout. Dispose hands both back.
    /// </summary>
    private readonly SandboxProfile _profile = new();
    /// <summary>
    /// Shared by default, so every import without an explicit lineage is a revision of the same
    /// package line, which Upgrade requires.
    /// </summary>
    private readonly Guid _lineage = Guid.NewGuid();

    public void Dispose() => _profile.Dispose();

    private string Dir => _profile.Dir;

    /// <summary>
    /// A new instance per call keeps nothing in memory between steps, so only persisted state
    /// carries over.
    /// </summary>
    private LocalWorlds Worlds() => new(_profile.Layout);

    private void InstallClient()
    {
        // Version 1.0.0 is made current, and its folder is where the script writes args.txt, since
        // the game run's recorded arguments are read from there.
        var versionDir = _profile.Layout.VersionDir("1.0.0");
        Directory.CreateDirectory(versionDir);
        File.WriteAllText(Path.Combine(versionDir, "BrileTec.Client"), ClientScript);
        // Unix file modes cannot be set on Windows, so the script is only marked executable
        // elsewhere.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Path.Combine(versionDir, "BrileTec.Client"), Executable);
        File.WriteAllText(_profile.Layout.CurrentFile, "1.0.0");
    }

    /// <summary>A gameplay package of one items table, as the example's --make-package builds it.</summary>
    private static byte[] Package(Guid lineage, string revision, string items)
    {
        // contentHash is the SHA-256 of the items text, and the package id is new on every call,
        // so equal items still yield distinct packages.
        var envelope = JsonSerializer.Serialize(new
        {
            envelopeVersion = 2, package = new { id = Guid.NewGuid(), lineageId = lineage, version = revision },
            contentHash = SandboxProfile.Sha256(items), parentContentHash = (string?)null, protocolVersion = 1, schemaVersion = 1,
        });
        // The content manifest declares one table, items.json keyed by "id". The validating script
        // greps exactly that file.
        return SandboxProfile.Zip(("envelope.json", envelope, Plain),
            ("content-manifest.json", """{"tables":[{"fileName":"items.json","idField":"id"}]}""", Plain), ("items.json", items, Plain));
    }

    private string Bundle(string items, string revision = "1", Guid? lineage = null)
    {
        // A unique name per bundle keeps repeated calls from overwriting each other's files.
        var path = Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".studio.zip");
        File.WriteAllBytes(path, StudioBundle.Create(Package(lineage ?? _lineage, revision, items)));
        return path;
    }

    private string Imported(string items, string revision = "1", Guid? lineage = null)
    {
        // Import is expected to hand back a candidate id. On failure, the result message becomes
        // the assertion text.
        var result = Worlds().Import(Bundle(items, revision, lineage));
        Assert.True(result.Success, result.Message);
        return result.CandidateId!;
    }

    /// <summary>
    /// Saves live under the world's id in "N" format and its current save generation, so a world
    /// returned by upgrade or restore may point to a different folder.
    /// </summary>
    private string SaveFolder(LocalContentProfile world)
        => Path.Combine(Dir, "local-content", "worlds", world.Id.ToString("N"), "saves", world.SaveGeneration);

    /// <summary>
    /// Rows returns plain objects, so they are serialized to JSON to read their properties by name.
    /// </summary>
    private static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    [Fact]
    public async Task ImportCreateUpgradeRestoreAndPlayAWorld()
    {
        InstallClient();
        var first = Imported("""[{"id":"sword"}]""");
        var second = Imported("""[{"id":"sword"},{"id":"bow"}]""", "2");
        // The name is padded here, and the row check expects it trimmed to "Meadow".
        var created = Worlds().Create(first, " Meadow ", Guid.NewGuid());
        Assert.True(created.Success, created.Message);
        var world = created.Profile!;
        // A save is written before upgrading to prove it is carried into the upgraded world's save
        // folder.
        File.WriteAllText(Path.Combine(SaveFolder(world), "save.json"), """{"hp":3}""");

        // Upgrade takes the revision the caller last saw plus a request id, and returns a profile
        // with a new revision pointing at the second candidate.
        var upgraded = Worlds().Upgrade(world.Id, second, world.Revision, Guid.NewGuid()).Profile!;
        Assert.Equal(second, upgraded.CandidateId);
        Assert.True(File.Exists(Path.Combine(SaveFolder(upgraded), "save.json")));
        // Upgrading left one checkpoint. Restoring it brings the world back to the first
        // candidate.
        var restored = Worlds().Restore(world.Id, upgraded.Checkpoints.Single().Id, upgraded.Revision, Guid.NewGuid()).Profile!;
        Assert.Equal(first, restored.CandidateId);

        var (worlds, candidates) = Worlds().Rows();
        var row = Json(worlds.Single());
        Assert.Equal("Meadow", row.GetProperty("name").GetString());
        Assert.Equal(restored.Revision, row.GetProperty("revision").GetGuid());
        // Two checkpoints are expected after one upgrade and one restore.
        Assert.Equal(2, row.GetProperty("checkpoints").GetArrayLength());
        Assert.Equal(new[] { "1", "2" }, candidates.Select(c => Json(c).GetProperty("revision").GetString()).Order());
        Assert.All(candidates, c => Assert.Equal(_lineage, Json(c).GetProperty("lineageId").GetGuid()));

        var view = new RecordingFlowView();
        var phases = new List<string>();
        // Phases are reported through the callback. The script exits with 7, and that code appears
        // in the result message.
        var played = await Worlds().PlayAsync(view, world.Id, restored.Revision, phases.Add);
        Assert.Equal(new LocalProfileResult("ok", LauncherLocalization.Format("launcher.world.exited", ("code", 7))), played);
        Assert.Equal(new[] { LauncherPhase.Launching, LauncherPhase.Ready }, phases);
        var args = File.ReadAllLines(Path.Combine(_profile.Layout.VersionDir("1.0.0"), "args.txt"));
        // Because the world was restored, content comes from the first candidate's Phase1 folder
        // and saves from the restored generation. The character key is "studio-" plus the world
        // id.
        Assert.Equal(new[] { "--content-dir", Path.Combine(Dir, "local-content", "candidates", first, "Phase1"), "--persistence-dir", SaveFolder(restored),
            "--character-key", "studio-" + world.Id.ToString("N") }, args);
        Assert.Contains(LauncherLocalization.Format("launcher.starting", ("version", "1.0.0")), view.Text);
        // A revision that changed since the page was drawn does not start the game.
        Assert.False((await Worlds().PlayAsync(view, world.Id, upgraded.Revision)).Success);
    }

    [Fact]
    public async Task ImportRefusesPlainPackagesAndRejectedContentAndAsksForTheGame()
    {
        // The bundle is built before any client exists, so both import and play ask for the game
        // first.
        var bundle = Bundle("""[{"id":"sword"}]""");
        var needsClient = LauncherLocalization.Get("launcher.world.needsClient");
        Assert.Equal(needsClient, Worlds().Import(bundle).Message);
        // Play fails the same way even for ids that match no world.
        Assert.Equal(new LocalProfileResult("failed", needsClient), await Worlds().PlayAsync(new RecordingFlowView(), Guid.NewGuid(), Guid.NewGuid()));

        InstallClient();
        var imported = Worlds().Import(bundle);
        Assert.True(imported.Success);
        // Re-importing the same bundle succeeds as a no-op with the same candidate id.
        var again = Worlds().Import(bundle);
        Assert.Equal(("ok", "This revision is already imported.", imported.CandidateId), (again.Code, again.Message, again.CandidateId));

        var plain = Path.Combine(Dir, "package.zip");
        // The same package without the Studio wrapper is refused by code.
        File.WriteAllBytes(plain, Package(_lineage, "1", """[{"id":"sword"}]"""));
        Assert.Equal("studio_bundle_required", Worlds().Import(plain).Code);
        // Items mentioning "reject" make the script's validation fail, so the candidate is not
        // kept.
        Assert.Equal("candidate_invalid", Worlds().Import(Bundle("""[{"id":"reject"}]""", "2")).Code);
        Assert.False(Worlds().Import(Path.Combine(Dir, "missing.zip")).Success);
        // Of all these attempts, only the first import left a candidate.
        Assert.Single(Worlds().Rows().Candidates);
    }

    [Fact]
    public void RepeatedRequestsReplayAndReusedIdentitiesCollide()
    {
        InstallClient();
        var first = Imported("""[{"id":"sword"}]""");
        var second = Imported("""[{"id":"sword"},{"id":"bow"}]""", "2");
        var request = Guid.NewGuid();
        // The request id makes Create idempotent: repeating identical inputs replays, while new
        // inputs under that id collide.
        var world = Worlds().Create(first, "Meadow", request).Profile!;
        var replay = Worlds().Create(first, "Meadow", request);
        Assert.Equal(("ok", world.Revision), (replay.Code, replay.Profile!.Revision));
        Assert.Equal("request_collision", Worlds().Create(first, "Other", request).Code);
        // A blank name is refused as invalid, and so is a 121-character one.
        Assert.Equal("invalid_request", Worlds().Create(first, "  ", Guid.NewGuid()).Code);
        Assert.Equal("invalid_request", Worlds().Create(first, new string('a', 121), Guid.NewGuid()).Code);
        // An unknown candidate reports "failed" rather than "invalid_request".
        Assert.Equal("failed", Worlds().Create("not-a-hash", "Meadow", Guid.NewGuid()).Code);

        var upgrade = Guid.NewGuid();
        var upgraded = Worlds().Upgrade(world.Id, second, world.Revision, upgrade).Profile!;
        // A retry after success replays even though the revision has moved on; other inputs under that id collide.
        Assert.Equal(upgraded.Revision, Worlds().Upgrade(world.Id, second, world.Revision, upgrade).Profile!.Revision);
        // Reusing the upgrade's request id with a different candidate collides.
        Assert.Equal("request_collision", Worlds().Upgrade(world.Id, first, world.Revision, upgrade).Code);
        // The replayed upgrade made no second checkpoint.
        Assert.Single(Json(Worlds().Rows().Worlds.Single()).GetProperty("checkpoints").EnumerateArray());
    }

    [Fact]
    public void StaleRevisionsOtherLineagesAndRemovedIdentifiersAreRefused()
    {
        InstallClient();
        // The first revision has sword and shield, and revision 2 drops shield, so saves
        // mentioning shield cannot follow it.
        var first = Imported("""[{"id":"sword"},{"id":"shield"}]""");
        var other = Imported("""[{"id":"axe"}]""", "1", Guid.NewGuid());
        // Shrunk and first share the default lineage, so only the saved items can block the
        // upgrade to it.
        var shrunk = Imported("""[{"id":"sword"}]""", "2");
        var world = Worlds().Create(first, "Meadow", Guid.NewGuid()).Profile!;

        // A random expected revision conflicts before the candidate is examined.
        Assert.Equal("revision_conflict", Worlds().Upgrade(world.Id, shrunk, Guid.NewGuid(), Guid.NewGuid()).Code);
        // A candidate from another lineage cannot replace this world's content.
        Assert.Equal("lineage_conflict", Worlds().Upgrade(world.Id, other, world.Revision, Guid.NewGuid()).Code);
        Assert.Equal("profile_missing", Worlds().Upgrade(Guid.NewGuid(), shrunk, world.Revision, Guid.NewGuid()).Code);
        File.WriteAllText(Path.Combine(SaveFolder(world), "save.json"), """{"item":"shield"}""");
        // Now a save mentions shield, which the shrunk content lacks, so the upgrade is refused.
        Assert.Equal("saved_content_incompatible", Worlds().Upgrade(world.Id, shrunk, world.Revision, Guid.NewGuid()).Code);
        Assert.Equal("checkpoint_missing", Worlds().Restore(world.Id, Guid.NewGuid(), world.Revision, Guid.NewGuid()).Code);
        // With a stale revision too, the revision conflict is reported instead of the missing
        // checkpoint.
        Assert.Equal("revision_conflict", Worlds().Restore(world.Id, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid()).Code);
        var unchanged = Json(Worlds().Rows().Worlds.Single());
        // None of the refused calls moved the world's candidate or revision, nor touched its save.
        Assert.Equal((first, world.Revision), (unchanged.GetProperty("candidateId").GetString(), unchanged.GetProperty("revision").GetGuid()));
        Assert.Equal("""{"item":"shield"}""", File.ReadAllText(Path.Combine(SaveFolder(world), "save.json")));
    }

    /// <summary>A Studio release zip: the editor script (it leaves a mark beside its folder), a library and editor-build.json.</summary>
    private static byte[] Release(string buildId, Func<List<(string Name, string Text, UnixFileMode Mode)>, IEnumerable<(string Name, string Text, UnixFileMode Mode)>>? tamper = null)
    {
        // The script writes its working directory into editor-started one level up, beside the
        // install folder, which shows where the editor ran.
        List<(string Name, string Text, UnixFileMode Mode)> files =
            [("AldetoStudio", "#!/bin/sh\necho \"$PWD\" > ../editor-started\n", Executable), ("lib/AldetoStudio.dll", "editor library", Plain)];
        // Hashes and UTF-8 byte sizes are taken before any tampering, so a tampered file or an
        // added one no longer matches the list.
        var manifest = JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            identity = new { state = "matching", buildId, sourceRevision = "r", uiDigest = "u", coreHash = "c", hostHash = "h", schemaHash = "s", operationsHash = "o", code = "ok" },
            files = files.Select(f => new { path = f.Name, sha256 = SandboxProfile.Sha256(f.Text), byteSize = Encoding.UTF8.GetByteCount(f.Text) }),
        });
        // The manifest is added after hashing, so it does not list itself.
        files.Add(("editor-build.json", manifest, Plain));
        // Tampering receives the full list, manifest included, and the result is zipped as given.
        return SandboxProfile.Zip([.. tamper?.Invoke(files) ?? files]);
    }

    private static LauncherManifest Offer(ReleaseHost host, byte[] zip, string buildId, string? sha256 = null)
    {
        // The zip is served at /studio.zip. By default the advertised sha256 is the zip's real
        // hash, and a supplied one can differ to mimic a damaged download.
        host.Files["/studio.zip"] = zip;
        return new LauncherManifest
        {
            Version = "1.0.0",
            Studio = new StudioReleaseDescriptor(buildId, "u", "c", "s", "o", host.Url + "/studio.zip",
                sha256 ?? Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(zip)), zip.Length, 1, 1),
        };
    }

    [Fact]
    public async Task OpenStudioInstallsTheOfferedReleaseSelectsItAndStartsTheEditor()
    {
        using var host = new ReleaseHost();
        var root = Path.Combine(Dir, "studio");
        var manifest = Offer(host, Release("build-1"), "build-1");
        // The install folder is named after the release's sha256.
        var id = manifest.Studio!.Sha256;
        Directory.CreateDirectory(root);
        // A pre-existing pointer to another build, 64 'b' characters, must be replaced by the
        // newly installed id.
        File.WriteAllText(Path.Combine(root, "current-build.txt"), new string('b', 64));

        var view = new RecordingFlowView();
        Assert.Equal((true, LauncherLocalization.Format("launcher.studio.opened", ("build", "build-1"))), await StudioLauncher.OpenAsync(view, manifest, root));
        Assert.Equal(id, File.ReadAllText(Path.Combine(root, "current-build.txt")));
        Assert.Equal("build-1", StudioInstallation.Verify(Path.Combine(root, id)).Identity.BuildId);
        var mark = Path.Combine(root, "editor-started");
        // The editor starts asynchronously, so the mark is polled up to 100 times, 50 ms apart,
        // about 5 seconds in all.
        for (var i = 0; i < 100 && !File.Exists(mark); i++) await Task.Delay(50);
        // The editor runs with the install folder as its working directory.
        Assert.Equal(Path.Combine(root, id), File.ReadAllText(mark).Trim());
        // The root holds only the install, the pointer and the mark, with no leftover download or
        // staging entries.
        Assert.Equal(new[] { id, "current-build.txt", "editor-started" }, Directory.EnumerateFileSystemEntries(root).Select(Path.GetFileName).Order());

        // A changed file in the install is replaced by a fresh copy on the next open.
        File.AppendAllText(Path.Combine(root, id, "lib", "AldetoStudio.dll"), "!");
        // The appended byte breaks verification, and opening again restores a verifying copy.
        Assert.Equal((true, LauncherLocalization.Format("launcher.studio.opened", ("build", "build-1"))), await StudioLauncher.OpenAsync(view, manifest, root));
        Assert.Equal("build-1", StudioInstallation.Verify(Path.Combine(root, id)).Identity.BuildId);
        // With no manifest there is nothing to open, and no download is attempted.
        Assert.Equal((false, LauncherLocalization.Get("launcher.studio.unavailable")), await StudioLauncher.OpenAsync(view, null, root));
    }

    [Theory]
    [InlineData("damaged download")]
    [InlineData("unlisted file")]
    [InlineData("changed file")]
    public async Task OpenStudioInstallsNothingFromAReleaseThatFailsVerification(string damage)
    {
        using var host = new ReleaseHost();
        var root = Path.Combine(Dir, "studio");
        // Three ways to fail: a wrong advertised hash, a file missing from the manifest, and a
        // file whose text no longer matches its listed hash.
        var zip = damage switch
        {
            "unlisted file" => Release("build-1", files => [.. files, ("extra.dll", "not listed", Plain)]),
            "changed file" => Release("build-1", files => files.Select(f => f.Name == "lib/AldetoStudio.dll" ? f with { Text = "patched" } : f)),
            _ => Release("build-1"),
        };
        var manifest = Offer(host, zip, "build-1", damage == "damaged download" ? new string('a', 64) : null);

        Assert.Equal((false, LauncherLocalization.Get("launcher.integrityFailed")), await StudioLauncher.OpenAsync(new RecordingFlowView(), manifest, root));
        // The root is expected to exist yet hold nothing, so even a partial extraction must be
        // cleaned away.
        Assert.Empty(Directory.EnumerateFileSystemEntries(root));
    }

    [Fact]
    public void VerifyRefusesALink()
    {
        var root = Path.Combine(Dir, "editor");
        // The release is extracted straight to disk, bypassing the launcher, so only Verify judges
        // it.
        using (var archive = new ZipArchive(new MemoryStream(Release("build-1"))))
            archive.ExtractToDirectory(root);
        // The link points at the real editor script inside the same folder, and Verify must still
        // throw.
        File.CreateSymbolicLink(Path.Combine(root, "link"), Path.Combine(root, "AldetoStudio"));
        Assert.Throws<InvalidDataException>(() => StudioInstallation.Verify(root));
    }
}
