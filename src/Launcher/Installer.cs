using System.IO.Compression;
using ZipFile = System.IO.Compression.ZipFile;

namespace BrileTec.Launcher;

internal static class Installer
{
    /// <summary>
    /// The file name carries the version verbatim, and CombineContained is relied on to keep it
    /// under the client cache directory.
    /// </summary>
    public static string CachedClientZipPath(InstallLayout layout, string version)
        => PathGuard.CombineContained(layout.ClientCacheDir, "briletec-client-" + version + ".zip");

    /// <summary>
    /// Extract a verified client zip into a staging directory, move it into the version directory,
    /// then record it as current. Old installed builds are pruned only after activation.
    /// </summary>
    public static void InstallZip(InstallLayout layout, string version, string zipPath,
        Action<string>? prepareExtracted = null, Action<string>? reportCleanup = null)
    {
        InstalledVersionRetention.AssertPlainPath(layout.AppDir);
        InstalledVersionRetention.AssertPlainPath(layout.CurrentFile);
        Directory.CreateDirectory(layout.AppDir);
        // A separate lock file serializes install transitions.
        InstalledVersionRetention.AssertPlainPath(layout.InstallLockFile);
        // FileShare.None makes a second concurrent install fail to open the lock file rather than
        // wait; the lock is held through extraction, the move and the write of the current file.
        using var transitionLock = new FileStream(layout.InstallLockFile, FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        var final = layout.VersionDir(version);
        InstalledVersionRetention.AssertPlainPath(final);
        // A fresh suffix per call keeps the staging and recovery names from colliding with
        // leftovers of an earlier interrupted install of the same version.
        var suffix = Guid.NewGuid().ToString("N");
        var staged = final + ".tmp-" + suffix;
        var recovery = final + ".bak-" + suffix;
        Directory.CreateDirectory(staged);
        // Extraction happens in staging, so a rejected or oversized archive never touches the live
        // version directory.
        SafeZip.ExtractWithBudget(zipPath, staged, SafeZip.DefaultMaxTotalBytes, SafeZip.DefaultMaxEntryBytes,
            SafeZip.DefaultMaxEntryCount, SafeZip.DefaultMaxCompressionRatio);
        // The inventory name is reserved for retention bookkeeping, so an archive that ships its
        // own copy is refused before anything can read it as inventory.
        var reservedInventory = Path.Combine(staged, InstalledVersionRetention.InventoryName);
        if (File.Exists(reservedInventory) || Directory.Exists(reservedInventory))
            throw new InvalidDataException("Archive contains reserved install inventory.");
        prepareExtracted?.Invoke(staged);

        // Retention inventory is bookkeeping for pruning, not the activation marker. If recording it
        // fails, the build is still installed, the failure is reported, and pruning is skipped.
        bool inventoryReady = false;
        try
        {
            // Recording runs against the staging directory, before the move, so the inventory
            // travels with the build into its version directory.
            InstalledVersionRetention.RecordExtraction(layout, version, staged);
            inventoryReady = true;
        }
        catch (Exception ex)
        {
            // The reporter is wrapped separately so a throwing callback cannot abort the install.
            try { reportCleanup?.Invoke("install retention: inventory unavailable: " + ex.Message); } catch { }
        }

        // A same-version refresh moves the old build aside as a recovery snapshot; it is moved back
        // if the replacement cannot be put in place.
        var hadRecovery = false;
        try
        {
            // The existing build is checked again here because the directory may have changed
            // since the path was first checked.
            if (Directory.Exists(final))
            {
                InstalledVersionRetention.AssertPlainPath(final);
                Directory.Move(final, recovery);
                hadRecovery = true;
            }
            InstalledVersionRetention.AssertPlainPath(staged);
            Directory.Move(staged, final);
        }
        catch
        {
            // Rollback runs only if the old build was moved aside and the new one never arrived;
            // if both moves failed, nothing is restored and the original exception still
            // propagates.
            if (hadRecovery && !Directory.Exists(final) && Directory.Exists(recovery))
            {
                try { Directory.Move(recovery, final); } catch { }
            }
            throw;
        }
        InstalledVersionRetention.AssertPlainPath(layout.CurrentFile);
        // The current file is written only after the version directory is complete, so a reader
        // never sees a version whose folder is still being moved.
        File.WriteAllText(layout.CurrentFile, version);
        if (hadRecovery)
        {
            // The recovery snapshot is left in place; only report it.
            try { reportCleanup?.Invoke("install retention: recovery copy retained: " + Path.GetFileName(recovery)); } catch { }
        }
        // The lock is released explicitly before pruning; the using declaration would otherwise
        // hold it until the method returns.
        transitionLock.Dispose();
        // Prune only after activation and releasing the lock.
        if (inventoryReady)
            InstalledVersionRetention.Prune(layout, version, reportCleanup);
    }

    /// <summary>
    /// Keep only the just-downloaded archive in the cache; delete the older ones so the cache
    /// never holds more than one client build.
    /// </summary>
    public static void PruneCacheExcept(InstallLayout layout, string keepZipPath)
    {
        try
        {
            // A missing cache directory counts as nothing to prune.
            if (!Directory.Exists(layout.ClientCacheDir)) return;
            var keep = Path.GetFullPath(keepZipPath);
            foreach (var zip in Directory.EnumerateFiles(layout.ClientCacheDir, "briletec-client-*.zip"))
            {
                // Paths are compared in full form and case-insensitively, matching Windows file
                // names, so the archive being kept is not deleted under a different spelling.
                if (!string.Equals(Path.GetFullPath(zip), keep, StringComparison.OrdinalIgnoreCase))
                    File.Delete(zip);
            }
        }
        catch { /* hygiene only; a stale archive is harmless */ }
    }
}

internal sealed class InstallLayout
{
    public string Root { get; }
    public string AppDir { get; }
    public string CurrentFile { get; }
    // Held exclusively while an install is switched in.
    public string InstallLockFile => CurrentFile + ".install-lock";
    public string StateDir { get; }
    public string CacheDir { get; }
    public string ClientCacheDir { get; }
    public string? ChannelKey { get; }

    public InstallLayout(string root) : this(root, null) { }

    public InstallLayout(string root, string? channelKey)
    {
        Root = root;
        // Whitespace-only channel keys are treated as no channel, so the layout uses the
        // unchanneled "app" and "current.txt" paths.
        ChannelKey = string.IsNullOrWhiteSpace(channelKey) ? null : channelKey!.Trim();
        StateDir = Path.Combine(root, "state");
        CacheDir = Path.Combine(root, "cache");
        if (ChannelKey is null)
        {
            AppDir = Path.Combine(root, "app");
            CurrentFile = Path.Combine(root, "current.txt");
            ClientCacheDir = CacheDir;
        }
        else
        {
            // Keep each approved installation physically separate below the chosen install root.
            // The download cache is namespaced per channel too.
            AppDir = PathGuard.CombineContained(root, "app-" + ChannelKey);
            // With a channel, both the app directory and the current file get a channel suffix, so
            // two channels can each keep their own active version under one root.
            CurrentFile = PathGuard.CombineContained(root, "current-" + ChannelKey + ".txt");
            ClientCacheDir = PathGuard.CombineContained(CacheDir, "client-" + ChannelKey);
        }
    }

    /// <summary>
    /// The default install root, taken from the launcher's data paths.
    /// </summary>
    public static string RecommendedRoot => LauncherDataPaths.InstallRoot;

    public static InstallLayout Default() => new(RecommendedRoot);

    public InstallLayout ForChannel(string? channelKey)
    {
        var normalized = string.IsNullOrWhiteSpace(channelKey) ? null : channelKey!.Trim();
        // Returns the same instance when the normalized key already matches, using an ordinal,
        // case-sensitive comparison.
        return string.Equals(normalized, ChannelKey, StringComparison.Ordinal)
            ? this
            : new InstallLayout(Root, normalized);
    }

    public string VersionDir(string version) => PathGuard.CombineContained(AppDir, version);

    public string? ReadCurrentVersion()
    {
        if (!File.Exists(CurrentFile)) return null;
        var v = File.ReadAllText(CurrentFile).Trim();
        // An empty or whitespace-only current file reads as not installed.
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }
}
