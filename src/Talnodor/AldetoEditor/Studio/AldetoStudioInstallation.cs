/*
 * Checks an extracted editor installation against its editor-build.json and clears the saved
 * current-build selection. Verify reads the manifest, checks every listed file, then walks the
 * whole tree so that only listed files remain. ContainedFile is the path guard used for every
 * manifest and pointer path. The recursive walk receives Counts by ref, so one node tally, one
 * file tally and one seen-path set span all subdirectories.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Talnodor.AldetoEditor.Studio;
public static class StudioInstallationSelection
{
    /// <summary>
    /// DoNotVerify returns the path even when the folder does not exist yet.
    /// </summary>
    public static string DefaultRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "BrileTec", "Studio", "installations");
    public static void Clear(string root, string expectedCurrent)
    {
        var pointerPath = EditorBuildManifest.ContainedFile(root, "current-build.txt");
        // A missing pointer counts as already cleared.
        if (!File.Exists(pointerPath)) return;
        var info = new FileInfo(pointerPath);
        // The pointer is deleted only if it holds exactly expectedCurrent, so a selection written
        // by someone else is kept and reported.
        if (info.Length != 64 || File.ReadAllText(pointerPath) != expectedCurrent)
            throw new InvalidDataException("Studio selection changed; recovery did not overwrite it.");
        File.Delete(pointerPath);
    }
}
public static class StudioInstallation
{
    /// <summary>
    /// Checks an extracted editor against its editor-build.json: every listed file must match its
    /// size and lowercase SHA-256, and the walk refuses any unlisted file, link or oversized tree.
    /// </summary>
    public static EditorBuildManifest Verify(string directory)
    {
        var manifest = JsonSerializer.Deserialize<EditorBuildManifest>(File.ReadAllBytes(EditorBuildManifest.ContainedFile(directory, EditorBuildManifest.FileName)), EditorBuildManifest.Json);
        if (manifest is not { SchemaVersion: 1, Identity: not null, Files: not null }) throw new InvalidDataException("Unsupported editor build manifest.");
        // The manifest is seeded as seen, so the walk accepts it and any manifest entry naming it
        // fails as a duplicate.
        var counts = new Counts { Seen = new HashSet<string>(StringComparer.Ordinal) { EditorBuildManifest.FileName } };
        foreach (var file in manifest.Files)
        {
            var path = file is null ? null : EditorBuildManifest.ContainedFile(directory, file.Path);
            // A listed file is refused when missing, listed twice, or different in size or digest.
            if (path is null || !EditorBuildManifest.IsHash(file!.Sha256) || !counts.Seen.Add(file.Path) || !File.Exists(path) || new FileInfo(path).Length != file.ByteSize || EditorBuildManifest.FileDigest(path) != file.Sha256)
                throw new InvalidDataException($"Editor file {file?.Path} differs from its build manifest.");
        }
        var root = new Root { FullPath = Path.GetFullPath(directory) };
        Validate(root.FullPath, ref root, ref counts);
        return manifest;
    }
    private static void Validate(string directory, ref Root root, ref Counts counts)
    {
        foreach (var path in Directory.EnumerateFileSystemEntries(directory))
        {
            // Nodes counts directories as well as files, so a tree of more than 20000 entries
            // fails, as does any link.
            if (++counts.Nodes > 20000 || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException();
            if (Directory.Exists(path)) Validate(path, ref root, ref counts);
            else
            {
                // Backslashes become forward slashes so the path matches the manifest's slash-only
                // form.
                var relative = Path.GetRelativePath(root.FullPath, path).Replace('\\', '/');
                // The root-level studio-install-manifest.json is exempt and does not count toward
                // the 10000-file limit.
                if (relative != "studio-install-manifest.json" && (++counts.Files > 10000 || !counts.Seen.Contains(relative))) throw new InvalidDataException();
            }
        }
    }
    private struct Root { public string FullPath; }
    private struct Counts { public int Nodes, Files; public HashSet<string> Seen; }
}
public sealed record EditorBuildIdentity(string State, string BuildId, string SourceRevision, string UiDigest, string CoreHash, string HostHash, string SchemaHash, string OperationsHash, string Code)
{
    public static EditorBuildIdentity Unknown { get; } = new("unverified", "", "", "", "", "", "", "", "editor_identity_missing");
    /// <summary>
    /// With State "matching" and UiDigest "abc", "/app.js" becomes "~/ui/abc/app.js". Any other
    /// state gives "~/app.js".
    /// </summary>
    public string AssetPath(string path) => State == "matching" ? $"~/ui/{UiDigest}/{path.TrimStart('/')}" : $"~/{path.TrimStart('/')}";
}
public sealed record EditorBuildFile(string Path, string Sha256, long ByteSize);
public sealed record EditorBuildManifest(int SchemaVersion, EditorBuildIdentity Identity, IReadOnlyList<EditorBuildFile> Files)
{
    public const string FileName = "editor-build.json";
    /// <summary>
    /// The six fields are joined with newlines before hashing. State, BuildId and Code do not
    /// affect the digest.
    /// </summary>
    public static string IdentityDigest(EditorBuildIdentity identity) => Digest(Encoding.UTF8.GetBytes(string.Join("\n", [identity.SourceRevision, identity.UiDigest, identity.CoreHash, identity.HostHash, identity.SchemaHash, identity.OperationsHash])));
    internal static string FileDigest(string path) { using var stream = File.OpenRead(path); return Convert.ToHexStringLower(SHA256.HashData(stream)); }
    public static string Digest(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Uppercase hex is refused, so an exact string comparison with FileDigest's lowercase output
    /// is enough.
    /// </summary>
    internal static bool IsHash(string value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    public static string ContainedFile(string root, string relative)
    {
        // Empty segments, "." and ".." are refused, so "a//b", "./x" and "../x" all fail before
        // any path is resolved.
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || relative.Contains(':') || relative.Split('/').Any(p => p is "" or "." or "..")) throw new InvalidDataException("Invalid package path.");
        var full = Path.GetFullPath(Path.Combine(root, relative));
        // The trailing separator keeps a root such as "/x/inst" from also matching "/x/installer".
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new InvalidDataException("Package path escapes installation.");
        // Every ancestor up to the volume root is checked, not only those inside the installation.
        for (var path = full; path is not null; path = Path.GetDirectoryName(path)) if (Path.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Installation contains a filesystem link.");
        return full;
    }
}
