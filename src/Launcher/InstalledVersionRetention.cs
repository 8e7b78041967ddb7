/*
 * Tracks what each installed version directory contains and removes old versions only when the
 * record matches the disk. RecordExtraction writes a JSON inventory into an extracted tree: the
 * sha256 of each file, each directory, and the version that was current before, which is kept as
 * the rollback version. RecordRepair updates hashes in that inventory. Prune holds the install
 * lock, keeps the current and previous versions, and passes every other version directory to
 * DeleteValidated, which checks the whole tree before deleting anything. HoldForLaunch leaves a
 * marker file that makes DeleteValidated refuse that version until the hold is disposed, and
 * AssertPlainPath rejects linked paths throughout.
 */
using System.Collections;
using BrileTec.Shared.Distribution;

namespace BrileTec.Launcher;

internal static partial class InstalledVersionRetention
{
    /// <summary>
    /// Reserved name of the inventory at each version root: an archive shipping this name is
    /// rejected, and the tree check skips it.
    /// </summary>
    internal const string InventoryName = ".aldeto-install-files.json";
    /// <summary>
    /// A marker with this name blocks deletion of its version and also counts as player data.
    /// </summary>
    internal const string HoldName = ".aldeto-retain";
    /// <summary>
    /// Prefix of per-launch marker files; a random suffix lets several launches hold one version at
    /// once.
    /// </summary>
    private const string ActivePrefix = ".aldeto-active-";

    /// <summary>
    /// The exclusive install lock is held only while the marker is created, so creation cannot
    /// interleave with Prune, which takes the same lock; after return, the open marker alone keeps
    /// the version from being deleted.
    /// </summary>
    internal static IDisposable HoldForLaunch(InstallLayout layout, string version, Action<string>? report = null)
    {
        // Only a trimmed semantic version without separators is accepted, so the version cannot
        // steer the path out of the version directory.
        if (!IsVersionLeaf(version)) throw new IOException("Invalid launch version.");
        AssertPlainPath(layout.InstallLockFile);
        using var lockHandle = new FileStream(layout.InstallLockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var directory = layout.VersionDir(version);
        AssertPlainPath(directory);
        var path = PathGuard.CombineContained(directory, ActivePrefix + Guid.NewGuid().ToString("N"));
        return new LaunchHold(
            path, new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None), report);
    }

    /// <summary>
    /// Builds the inventory for a staging tree, recording the currently selected version so Prune
    /// can keep it as the rollback target.
    /// </summary>
    internal static void RecordExtraction(InstallLayout layout, string version, string staging)
    {
        AssertPlainPath(layout.AppDir);
        AssertPlainPath(layout.CurrentFile);
        var inventory = new Inventory { Version = version, Channel = layout.ChannelKey };
        var currentVersion = layout.ReadCurrentVersion();
        // Re-extracting the current version keeps the old Previous instead of pointing Previous at
        // itself, which Read rejects; with current 1.2.0, extracting 1.2.0 keeps Previous 1.1.0,
        // while extracting 1.3.0 records Previous 1.2.0.
        if (string.Equals(currentVersion, version, StringComparison.OrdinalIgnoreCase))
        {
            var existing = Read(layout, version);
            inventory.PreviousKnown = existing.PreviousKnown;
            inventory.Previous = existing.Previous;
        }
        else
        {
            // A null current version means nothing was selected yet: PreviousKnown is still true
            // and Previous null, so Prune keeps only the current version.
            if (currentVersion is not null && !IsVersionLeaf(currentVersion))
                throw new InvalidDataException("Previous selection is not a canonical version.");
            inventory.PreviousKnown = true;
            inventory.Previous = currentVersion;
        }
        foreach (var path in EnumeratePlainTree(staging))
        {
            // Keys use forward slashes, the form ResolveFile splits and DeleteValidated compares
            // against.
            var relative = Path.GetRelativePath(staging, path).Replace('\\', '/');
            if (Directory.Exists(path)) inventory.Directories.Add(relative);
            else
            {
                if (relative.Equals(InventoryName, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Archive contains reserved install inventory.");
                using var stream = File.OpenRead(path);
                inventory.Files.Add(relative, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)));
            }
        }
        // Written after the walk, so the inventory never lists itself.
        File.WriteAllText(Path.Combine(staging, InventoryName), System.Text.Json.JsonSerializer.Serialize(inventory));
    }

    /// <summary>
    /// Records the new hashes of the files a repair wrote, the install identity among them, so a repaired version is
    /// pruned as any other (null paths are skipped); a missing or invalid inventory is reported and left as it is.
    /// </summary>
    internal static void RecordRepair(InstallLayout layout, string version, IEnumerable<string?> relativePaths, Action<string>? report = null)
    {
        // A missing or invalid inventory makes Read throw, and so does any noncanonical path in
        // ResolveFile; both abort the whole update before anything is written.
        try
        {
            var inventory = Read(layout, version);
            var directory = layout.VersionDir(version);
            foreach (var relative in relativePaths.OfType<string>().Select(p => p.Replace('\\', '/')))
            {
                var path = ResolveFile(directory, relative);
                // A repaired file that is not yet in the inventory is added, so a later
                // DeleteValidated accepts it instead of retaining the version.
                if (File.Exists(path)) inventory.Files[relative] = Downloader.Sha256Hex(path);
            }
            File.WriteAllText(Path.Combine(directory, InventoryName), System.Text.Json.JsonSerializer.Serialize(inventory));
        }
        catch (Exception ex) { try { report?.Invoke("install retention: repair not recorded: " + ex.Message); } catch { } }
    }

    /// <summary>
    /// Failures are only reported, never thrown, so callers can run cleanup without guarding it.
    /// </summary>
    internal static void Prune(InstallLayout layout, string current, Action<string>? report = null)
    {
        void Report(string message)
        {
            // A throwing report callback is swallowed so it cannot stop cleanup.
            try { report?.Invoke("install retention: " + message); } catch { }
        }
        try
        {
            AssertPlainPath(layout.AppDir);
            AssertPlainPath(layout.CurrentFile);
            AssertPlainPath(layout.InstallLockFile);
            // The selection file is opened with FileShare.Read, so no writer can change the
            // selection while directories are removed.
            using var lockHandle = new FileStream(
                layout.InstallLockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            using var currentHandle = new FileStream(
                layout.CurrentFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Pruning against a stale idea of the current version could delete the real one, so a
            // changed selection defers cleanup.
            if (!string.Equals(layout.ReadCurrentVersion(), current, StringComparison.Ordinal))
                throw new IOException("Active selection changed; cleanup deferred.");
            var state = Read(layout, current);
            // Without a known previous version the rollback target cannot be told apart, so
            // nothing is removed.
            if (!state.PreviousKnown) throw new IOException("Previous selection is unknown; cleanup deferred.");
            foreach (var directory in Directory.EnumerateDirectories(layout.AppDir))
            {
                var name = Path.GetFileName(directory);
                // With Previous null, only the current version is skipped here.
                if (name.Equals(current, StringComparison.OrdinalIgnoreCase) ||
                    name.Equals(state.Previous, StringComparison.OrdinalIgnoreCase)) continue;
                // Each directory fails on its own: it is reported as retained and the loop
                // continues.
                try
                {
                    if (!IsVersionLeaf(name)) throw new IOException("Unmanaged name or recovery directory retained.");
                    DeleteValidated(layout, name, current, state.Previous);
                    Report("removed managed version " + name);
                }
                catch (Exception ex) { Report("retained " + name + ": " + ex.Message); }
            }
        }
        catch (Exception ex) { Report("cleanup deferred: " + ex.Message); }
    }

    private sealed class LaunchHold : IDisposable
    {
        private bool _disposed;
        private readonly string _path;
        private readonly FileStream _stream;
        private readonly Action<string>? _report;

        public LaunchHold(string path, FileStream stream, Action<string>? report)
        {
            _path = path;
            _stream = stream;
            _report = report;
        }

        /// <summary>
        /// Disposing twice does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // The marker was opened with FileShare.None, so the stream is closed before the
            // delete.
            _stream.Dispose();
            try
            {
                AssertPlainPath(_path);
                File.Delete(_path);
            }
            catch (Exception ex) { try { _report?.Invoke("install retention: launch hold retained: " + ex.Message); } catch { } }
        }
    }

    private static Inventory Read(InstallLayout layout, string version)
    {
        if (!IsVersionLeaf(version)) throw new InvalidDataException("Invalid version selection.");
        var path = Path.Combine(layout.VersionDir(version), InventoryName);
        AssertPlainPath(path);
        // Files over 32 MiB are refused before being read into memory.
        if (new FileInfo(path).Length > 32L * 1024 * 1024)
            throw new InvalidDataException("Install inventory is oversized.");
        var bytes = File.ReadAllBytes(path);
        var state = System.Text.Json.JsonSerializer.Deserialize<Inventory>(bytes);
        // The inventory must carry schema 1, this exact version and channel, 1 to 200000 files, at
        // most 200000 directories, and a valid Previous that differs from the version.
        if (state is null || state.Schema != 1 || state.Version != version || state.Channel != layout.ChannelKey ||
            state.Files is null || state.Directories is null || state.Files.Count == 0 ||
            state.Files.Count > 200_000 || state.Directories.Count > 200_000 ||
            (state.Previous is not null && (!IsVersionLeaf(state.Previous) || state.Previous.Equals(version, StringComparison.OrdinalIgnoreCase))))
            throw new InvalidDataException("Missing or invalid channel-bound install inventory.");
        // Hash of the raw inventory bytes; JsonIgnore keeps it out of the saved JSON.
        state.SourceHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        return state;
    }
    /// <summary>
    /// Removes an old version directory only as its inventory allows: never the current or previous
    /// version, never while a retain marker or launch hold is present, and never when the tree holds
    /// player data, an unrecorded or changed file, or an inventory path that is not canonical.
    /// Everything is checked before the first delete.
    /// </summary>
    private static void DeleteValidated(InstallLayout layout, string version, string current, string? previous)
    {
        if (version.Equals(current, StringComparison.OrdinalIgnoreCase) ||
            version.Equals(previous, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Active or rollback version retained.");
        var directory = layout.VersionDir(version);
        AssertPlainPath(directory);
        var state = Read(layout, version);
        if (File.Exists(Path.Combine(directory, HoldName)) ||
            Directory.EnumerateFileSystemEntries(directory, ActivePrefix + "*").Any())
            throw new IOException("Version is held for a launch.");
        // Every recorded path is resolved up front, so a noncanonical entry throws before the
        // first delete.
        var files = state.Files.Keys.Select(relative => ResolveFile(directory, relative)).ToList();
        var directories = state.Directories.Select(relative => ResolveFile(directory, relative)).ToList();
        // Any entry on disk that is not recorded stops the delete; a recorded file already missing
        // from disk is tolerated later.
        foreach (var path in EnumeratePlainTree(directory))
        {
            var relative = Path.GetRelativePath(directory, path).Replace('\\', '/');
            if (Directory.Exists(path))
            {
                if (!state.Directories.Contains(relative)) throw new IOException("Unrecorded directory " + relative + ".");
                continue;
            }
            if (relative.Equals(InventoryName, StringComparison.OrdinalIgnoreCase)) continue;
            if (IsPlayerData(relative)) throw new IOException("Player data present: " + relative + ".");
            // Each file is hashed again, so a file edited after install retains the whole version.
            if (!state.Files.TryGetValue(relative, out var hash) || !hash.Equals(Downloader.Sha256Hex(path), StringComparison.OrdinalIgnoreCase))
                throw new IOException("Unrecorded or changed file " + relative + ".");
        }
        foreach (var file in files) if (File.Exists(file)) File.Delete(file);
        File.Delete(Path.Combine(directory, InventoryName));
        // Deepest first and never recursive, so a directory that still holds anything stops the delete.
        foreach (var path in directories.OrderByDescending(p => p.Length)) if (Directory.Exists(path)) Directory.Delete(path);
        // Non-recursive, so anything that appeared after the checks makes this throw instead of
        // being removed.
        Directory.Delete(directory);
    }
    /// <summary>
    /// For example, " 1.2.0" fails the trim check and "1.2.0/x" fails the separator check.
    /// </summary>
    private static bool IsVersionLeaf(string value) =>
        value == value.Trim() && SemVer.IsValid(value) && !value.Contains('/') && !value.Contains('\\');
    /// <summary>
    /// Logs, temp files, UI settings, state and log folders, and the hold and launch markers all
    /// count as player data and keep a version.
    /// </summary>
    private static bool IsPlayerData(string relative) =>
        ClientStateFiles.Names.Contains(relative, StringComparer.OrdinalIgnoreCase) ||
        relative.Equals(HoldName, StringComparison.OrdinalIgnoreCase) ||
        relative.StartsWith(ActivePrefix, StringComparison.OrdinalIgnoreCase) ||
        relative.Equals("imgui.ini", StringComparison.OrdinalIgnoreCase) ||
        relative.EndsWith(".log", StringComparison.OrdinalIgnoreCase) ||
        relative.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase) ||
        relative.StartsWith("state/", StringComparison.OrdinalIgnoreCase) ||
        relative.StartsWith("logs/", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Depth-first, each parent before its children; every entry is checked for reparse points, so
    /// a link inside the tree throws instead of being followed.
    /// </summary>
    private static IEnumerable<string> EnumeratePlainTree(string directory)
    {
        AssertPlainPath(directory);
        foreach (var path in Directory.EnumerateFileSystemEntries(directory))
        {
            AssertPlainPath(path);
            yield return path;
            if (Directory.Exists(path))
                foreach (var child in EnumeratePlainTree(path)) yield return child;
        }
    }

    /// <summary>
    /// Rejects empty segments such as "a//b", dot segments such as "../x", names ending in a space
    /// or dot, invalid filename characters, backslashes and colons; the result must also lie
    /// strictly inside the directory and must not be the inventory.
    /// </summary>
    private static string ResolveFile(string directory, string relative)
    {
        var parts = relative.Split('/');
        if (parts.Any(p => string.IsNullOrEmpty(p) || p is "." or ".." ||
                           p != p.TrimEnd(' ', '.') || p.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                           p.Contains('\\') || p.Contains(':')))
            throw new InvalidDataException("Noncanonical inventory path.");
        var full = Path.GetFullPath(Path.Combine(directory, relative));
        if (!full.StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            full.Equals(Path.Combine(directory, InventoryName), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Inventory path escapes payload boundary.");
        return full;
    }

    /// <summary>
    /// Walks from the full path up to the root; parts that do not exist yet are skipped, so a path
    /// still to be created passes.
    /// </summary>
    internal static void AssertPlainPath(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(current); }
            catch (FileNotFoundException) { continue; }
            catch (DirectoryNotFoundException) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked install path; cleanup deferred.");
        }
    }


    internal sealed class Inventory
    {
        /// <summary>
        /// Read accepts only schema 1.
        /// </summary>
        public int Schema { get; set; } = 1;
        public string Version { get; set; } = "";
        public string Channel { get; set; } = "";
        public Dictionary<string, string> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Directories { get; set; } = [];
        public bool PreviousKnown { get; set; }
        public string? Previous { get; set; }
        [System.Text.Json.Serialization.JsonIgnore]
        public string SourceHash { get; set; } = "";
    }
}
