// The libraries' calls that the launcher does not make, in one short run:
//   LibraryExample PACKAGE.zip
//       wraps a gameplay package as a Studio bundle (StudioBundle.Create, TryRead, AuthoringHash) and writes it
//       beside the package as PACKAGE.studio.zip, ready for the launcher's import; then shows a graphics
//       recommendation (GraphicsRecommendationMonitor.Observe), a diagnostic report's state and a settings merge.
//   LibraryExample --make-package DIR OUT.zip [LINEAGE-GUID] [REVISION]
//       builds such a gameplay package from a content folder (content-manifest.json and its table files);
//       give the lineage it prints and a new revision to make a later revision of the same module.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrileTec.Shared.Diagnostics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.IO;

if (args is ["--make-package", var folder, var output, ..])
{
    var lineage = args.Length > 3 ? Guid.Parse(args[3]) : Guid.NewGuid();
    var revision = args.Length > 4 ? args[4] : "1";
    var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
        .Select(f => (Path: Path.GetRelativePath(folder, f).Replace('\\', '/'), Bytes: File.ReadAllBytes(f)))
        .Where(f => f.Path != "envelope.json").OrderBy(f => f.Path, StringComparer.Ordinal).ToArray();
    // The content hash covers each file's path and bytes in path order, so the same folder gives the same hash.
    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    foreach (var (path, bytes) in files) { hash.AppendData(Encoding.UTF8.GetBytes(path + "\n")); hash.AppendData(bytes); }
    var envelope = new
    {
        envelopeVersion = 2, package = new { id = Guid.NewGuid(), lineageId = lineage, version = revision },
        contentHash = Convert.ToHexStringLower(hash.GetHashAndReset()), parentContentHash = (string?)null, protocolVersion = 1, schemaVersion = 1,
    };
    File.Delete(output);
    using (var zip = ZipFile.Open(output, ZipArchiveMode.Create))
        foreach (var (path, bytes) in files.Prepend(("envelope.json", JsonSerializer.SerializeToUtf8Bytes(envelope))))
        {
            using var entry = zip.CreateEntry(path).Open();
            entry.Write(bytes);
        }
    Console.WriteLine($"package {output}: lineage {lineage}, revision {revision}, content hash {envelope.contentHash}");
    return 0;
}
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: LibraryExample PACKAGE.zip | --make-package DIR OUT.zip [LINEAGE-GUID] [REVISION]");
    return 2;
}

// Studio bundle: create it from the package, read it back, and name its authoring identity.
var bundle = StudioBundle.Create(File.ReadAllBytes(args[0]));
var contents = StudioBundle.TryRead(bundle) ?? throw new InvalidDataException("The bundle does not read back.");
var bundlePath = Path.ChangeExtension(Path.GetFullPath(args[0]), ".studio.zip");
File.WriteAllBytes(bundlePath, bundle);
var authoring = StudioBundle.AuthoringHash(contents);
Console.WriteLine($"bundle {bundlePath} ({bundle.Length} bytes)");
Console.WriteLine($"  package {contents.Manifest.PackageId}, lineage {contents.Manifest.LineageId}, revision {contents.Manifest.Revision}");
Console.WriteLine($"  content hash {contents.Manifest.ContentHash}, authoring hash {authoring}");

// Graphics: 25 ms frames, 80% of them resolution-bound, until three constrained ten-second windows recommend a lower scale.
var monitor = new GraphicsRecommendationMonitor();
monitor.Configure("example-adapter");
var start = DateTime.UtcNow;
var frames = 0;
while (frames < 10_000 && !monitor.Observe(25f, 20f, .025f, true, "example-build", "Example GPU", "1.0.0", "quality=high", 1f, start.AddSeconds(frames * .025)))
    frames++;
var recommendation = monitor.Recommendation;
Console.WriteLine(recommendation is null
    ? "graphics: no recommendation"
    : $"graphics: after {frames + 1} frames, GPU p95 {recommendation.GpuP95Ms} ms, recommended render scale {recommendation.RecommendedRenderScale}");

// Diagnostics: a report of two checks, one passed and one not applicable, is passed.
var report = new WorkflowDiagnosticReport(1, Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow, "studio-bundle",
    [new("bundle.readback", "passed", "The bundle reads back with its package.", ""),
     new("bundle.companions", "not-applicable", "The bundle has no companions.", "")],
    new Dictionary<string, string> { ["authoringHash"] = authoring });
Console.WriteLine($"diagnostic report: {report.State}");

// Settings: the user's edit (render scale) merged into the file as it is now (someone changed the volume meanwhile).
var baseline = JsonNode.Parse("""{"sfxVolume":0.8,"graphics":{"renderScale":1.0,"vsync":true}}""")!.AsObject();
var onDisk = JsonNode.Parse("""{"sfxVolume":0.5,"graphics":{"renderScale":1.0,"vsync":true}}""")!.AsObject();
var requested = JsonNode.Parse("""{"sfxVolume":0.8,"graphics":{"renderScale":0.85,"vsync":true}}""")!.AsObject();
Console.WriteLine("settings merge: " + SettingsFileTransaction.Merge(onDisk, requested, baseline).ToJsonString());
return 0;
