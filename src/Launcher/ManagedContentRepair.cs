/* Client-managed full content files (GameData/Phase1) must never follow generic stale cleanup. 
   Only the current manifest-bound file set is retained for that subtree. */

using System.IO.Compression;
using System.Security.Cryptography;

namespace BrileTec.Launcher;

/// <summary>Repairs the manifest-bound managed content subtree as a whole.</summary>
internal static class ManagedContentRepair
{
    /// <summary>
    /// The prefix is the managed content directory relative to the version directory, with its
    /// trailing slash. Only a manifest entry whose normalized path is exactly one of the two names
    /// below counts; "BrileTec/GameData/Phase1/content-manifest.json" gives
    /// "BrileTec/GameData/Phase1/". If both names are listed, the method throws.
    /// </summary>
    public const string MinimumLauncherVersion = "1.1.238";
    private const string ContentSuffix = "GameData/Phase1/content-manifest.json";
    private const string LockSuffix = ".repair-lock";

    /// <summary>
    /// The prefix is the directory holding the content manifest, with its trailing slash, for
    /// example "BrileTec/GameData/Phase1/". Null means the manifest carries no managed content.
    /// </summary>
    public static string? ResolvePrefix(RepairManifest manifest)
    {
        var matches = manifest.Files.Select(f => f.Path.Replace('\\', '/'))
            .Where(p => p is ContentSuffix or "BrileTec/GameData/Phase1/content-manifest.json").ToArray();
        if (matches.Length > 1) throw new InvalidDataException("Ambiguous managed content roots.");
        return matches.Length == 0 ? null : matches[0][..^"content-manifest.json".Length];
    }

    /// <summary>The version-relative lock file beside the managed root, or null when the manifest carries no managed content.</summary>
    public static string? LockFile(RepairManifest manifest) => ResolvePrefix(manifest) is { } prefix ? prefix.TrimEnd('/') + LockSuffix : null;

    public static List<string> FindObsolete(string versionDir, RepairManifest manifest)
    {
        // The lock stays held until return, and ToList finishes the walk before it is released.
        // Recover first completes or rolls back any interrupted replacement, so the listing sees a
        // settled tree.
        var prefix = ResolvePrefix(manifest); if (prefix is null) return new();
        var root = Resolve(versionDir, prefix.TrimEnd('/')); using var lockStream = Acquire(root); Recover(root);
        if (!Directory.Exists(root)) return new();
        var expected = manifest.Files.Select(f => f.Path.Replace('\\', '/')).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Returns each file under the managed root whose version-relative path is not in the
        // manifest, compared case-insensitively, so extra files in the subtree are reported.
        return EnumerateSafe(root).Select(p => Path.GetRelativePath(versionDir, p).Replace('\\', '/')).Where(p => !expected.Contains(p)).ToList();
    }

    /// <summary>Staged sibling commit; never replaces before preparation and never owns account/character state.</summary>
    public static void ReplaceFromVerifiedZip(string versionDir, string zipPath, RepairManifest manifest)
    {
        var prefix = ResolvePrefix(manifest); if (prefix is null) return;
        // The whole archive must match the manifest's own Sha256 before anything is staged or
        // moved.
        if (!Downloader.VerifyRequiredSha256(zipPath, manifest.Sha256)) throw new InvalidDataException("Content repair requires the manifest-bound client archive.");
        // Stage and backup are siblings of the root, named by suffix, so Recover can find them
        // after a crash.
        var root = Resolve(versionDir, prefix.TrimEnd('/')); var stage = root + ".repair-stage"; var backup = root + ".repair-backup";
        using var lockStream = Acquire(root); Recover(root);
        if (Directory.Exists(stage)) DeleteSafe(stage);
        Directory.CreateDirectory(stage);
        try
        {
            using var zip = ZipFile.OpenRead(zipPath); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (var entry in zip.Entries)
            {
                var path = entry.FullName.Replace('\\', '/');
                // Only entries under the prefix are taken; entries with an empty Name are
                // directory entries and are skipped.
                if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(entry.Name)) continue;
                var rel = path[prefix.Length..]; var target = Resolve(stage, rel);
                // A relative path seen twice, case-insensitively, is refused. An entry whose Unix
                // mode bits in the high 16 bits of ExternalAttributes mark a symbolic link
                // (0xA000) is refused too.
                if (!seen.Add(rel) || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw new InvalidDataException("Ambiguous or linked content archive entry.");
                // Caps at 8192 files and a declared 128 MiB per entry; the loop below enforces the
                // byte caps again on real output.
                if (seen.Count > 8192 || entry.Length > 128L << 20) throw new InvalidDataException("Managed content exceeds extraction limits.");
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var input = entry.Open(); using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[81920]; long written = 0; int n;
                // Counts bytes actually decompressed: over 128 MiB for one file or 1 GiB in total
                // aborts the extraction.
                while ((n = input.Read(buffer)) > 0) { written += n; total += n; if (written > 128L << 20 || total > 1024L << 20) throw new InvalidDataException("Managed content exceeds extraction limits."); output.Write(buffer, 0, n); }
                output.Flush(true);
            }
            var expected = manifest.Files.Where(f => f.Path.Replace('\\', '/').StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Counts must match exactly. With the per-file lookup below, the staged set equals the
            // manifest's set; for example, 3 expected files and 4 archive entries throw here.
            if (expected.Length == 0 || seen.Count != expected.Length) throw new InvalidDataException("Content inventory differs from the repair manifest.");
            foreach (var file in expected)
            {
                var rel = file.Path.Replace('\\', '/')[prefix.Length..]; var target = Resolve(stage, rel);
                if (!seen.Contains(rel) || new FileInfo(target).Length != file.Size || !Downloader.VerifyRequiredSha256(target, file.Sha256)) throw new InvalidDataException("Staged content failed verification.");
            }
            // The full walk refuses a link anywhere in the old tree before it is moved aside as
            // the backup.
            if (Directory.Exists(root)) { EnumerateSafe(root).Count(); Directory.Move(root, backup); }
            try { Directory.Move(stage, root); }
            catch { if (Directory.Exists(backup)) Directory.Move(backup, root); throw; }
            // The marker records that the new root is in place. A crash after this line makes
            // Recover delete the backup; a crash before it makes Recover restore the backup.
            using (var marker = new FileStream(root + ".repair-committed", FileMode.CreateNew, FileAccess.Write, FileShare.None)) { marker.WriteByte(1); marker.Flush(true); }
            if (Directory.Exists(backup)) DeleteSafe(backup);
            File.Delete(root + ".repair-committed");
        }
        finally { if (Directory.Exists(stage)) DeleteSafe(stage); }
    }

    /// <summary>
    /// Runs under the lock before every read or write of the managed root.
    /// </summary>
    private static void Recover(string root)
    {
        var backup = root + ".repair-backup"; var marker = root + ".repair-committed";
        if (File.Exists(marker)) { RefuseLink(marker); if (!Directory.Exists(root)) throw new InvalidDataException("Committed content is missing; retain the backup for recovery."); if (Directory.Exists(backup)) DeleteSafe(backup); File.Delete(marker); return; }
        // A backup without a marker means the commit never finished, so any partial root is
        // deleted and the backup moved back.
        if (Directory.Exists(backup)) { EnumerateSafe(backup).Count(); if (Directory.Exists(root)) DeleteSafe(root); Directory.Move(backup, root); }
    }
    /// <summary>
    /// FileShare.None makes the open fail while another handle holds the lock file, so only one
    /// repair works on a root at a time.
    /// </summary>
    private static FileStream Acquire(string root) { Directory.CreateDirectory(Path.GetDirectoryName(root)!); var p = root + LockSuffix; if (File.Exists(p)) RefuseLink(p); return new(p, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
    private static IEnumerable<string> EnumerateSafe(string root)
    {
        // The walk is lazy and depth-first, subdirectories before files; callers use Count() to
        // force it, and it throws at the first reparse point.
        RefuseLink(root); foreach (var d in Directory.EnumerateDirectories(root)) foreach (var p in EnumerateSafe(d)) yield return p; foreach (var f in Directory.EnumerateFiles(root)) { RefuseLink(f); yield return f; }
    }
    /// <summary>
    /// Walks first so that a link anywhere in the tree aborts before the recursive delete starts.
    /// </summary>
    private static void DeleteSafe(string root) { EnumerateSafe(root).Count(); Directory.Delete(root, true); }
    private static string Resolve(string root, string relative)
    {
        var parts = relative.Replace('\\', '/').Split('/');
        // Rejects empty segments such as "a//b", "." and "..", colons, trailing dots or spaces,
        // and rooted paths.
        if (parts.Any(p => string.IsNullOrWhiteSpace(p) || p is "." or ".." || p.Contains(':') || p.EndsWith('.') || p.EndsWith(' ')) || Path.IsPathRooted(relative)) throw new InvalidDataException("Invalid managed content path.");
        var r = Path.GetFullPath(root);
        // Every existing ancestor of the base, up to the filesystem root, is checked for a reparse
        // point.
        for (string? walk = r; walk is not null; walk = Path.GetDirectoryName(walk)) if (Directory.Exists(walk)) RefuseLink(walk);
        var value = r; foreach (var p in parts) { value = Path.Combine(value, p); if (Path.Exists(value)) RefuseLink(value); }
        return value;
    }
    /// <summary>
    /// File.GetAttributes throws if the path is missing, so callers check that it exists first.
    /// </summary>
    private static void RefuseLink(string path) { if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Managed content cannot traverse filesystem links."); }
}
