// Launcher half of the self-update protocol.
//
// Update flow: download + verify the launcher zip into {root}/launcher/staging/,
// write {root}/launcher/swap.cmd, spawn it detached, then exit. The script
// waits for this PID to disappear, robocopies staging over the install directory,
// relaunches the new exe, and deletes itself. On any failure it drops
// {root}/launcher/self-update-failed.txt for the GUI to surface.
namespace BrileTec.Launcher;

using System.Diagnostics;
using System.Net.Http;

/// <summary>
/// Downloads, verifies and stages a launcher update, then hands the file swap to a detached batch
/// script because the running exe cannot overwrite itself.
/// </summary>
internal static class SelfUpdate
{
    /// <summary>
    /// Returns <see langword="true"/> if the swap script was spawned and the launcher should exit.
    /// </summary>
    public static Task<bool> ApplyAsync(InstallLayout layout, ResolvedLauncherConfig config)
        => ApplyAsync(layout, config, prefetched: null);

    /// <summary>
    /// Uses the <paramref name="prefetched"/> manifest when supplied, otherwise fetches the
    /// launcher manifest from the configured url.
    /// </summary>
    public static async Task<bool> ApplyAsync(
        InstallLayout layout,
        ResolvedLauncherConfig config,
        LauncherSelfManifest? prefetched)
    {
        // A prefetched manifest skips the network call; a null fetch result ends the update
        // without throwing.
        LauncherSelfManifest? selfManifest = prefetched
            ?? await ManifestFetch.FetchLauncherManifestAsync(config.LauncherManifestUrl);
        // A manifest with no hash is refused outright, so an unverifiable zip is never downloaded
        // or applied.
        if (selfManifest is null || string.IsNullOrWhiteSpace(selfManifest.Sha256))
        {
            return false;
        }
        // The manifest's own asset URL wins; the configured URL is only the fallback when the
        // manifest leaves it blank.
        var assetUrl = string.IsNullOrWhiteSpace(selfManifest.AssetUrl)
            ? config.LauncherAssetUrl
            : selfManifest.AssetUrl;
        if (string.IsNullOrWhiteSpace(assetUrl))
        {
            // Manifests without any asset URL cannot self-update.
            return false;
        }

        // ProcessPath can be null, so the exe path falls back to the base directory plus the
        // expected file name.
        var currentExe = Environment.ProcessPath
            ?? Path.Combine(AppContext.BaseDirectory, "WellaTec.exe");
        var targetDir = Path.GetDirectoryName(currentExe)!;
        // Probe before downloading: an install under a folder this account cannot write to would
        // make the script's copy fail after the launcher has already exited.
        if (!IsWritable(targetDir))
        {
            LauncherLog.Write("self-update skipped: " + targetDir + " is not writable by this account");
            return false;
        }

        var launcherDir = Path.Combine(layout.Root, "launcher");
        var staging = Path.Combine(launcherDir, "staging");
        // Use a fresh staging directory; a leftover from a failed run must not half-apply.
        if (Directory.Exists(staging))
        {
            // Must run before extraction so the script's robocopy only ever sees files from this
            // download.
            Directory.Delete(staging, recursive: true);
        }
        Directory.CreateDirectory(staging);

        var zip = Path.Combine(launcherDir, "launcher-update.zip");
        await Downloader.DownloadAsync(assetUrl, zip);
        // The hash is checked before extraction, so a mismatched zip leaves staging empty and the
        // launcher keeps running.
        if (!Downloader.VerifyRequiredSha256(zip, selfManifest.Sha256))
        {
            return false;
        }
        // Bounded extraction: total size, entry size, entry count and compression ratio are capped.
        SafeZip.ExtractWithBudget(
            zip,
            staging,
            maxTotalBytes: SafeZip.DefaultMaxTotalBytes,
            maxEntryBytes: SafeZip.DefaultMaxEntryBytes,
            maxEntryCount: SafeZip.DefaultMaxEntryCount,
            maxCompressionRatio: SafeZip.DefaultMaxCompressionRatio);

        // The script lives beside staging, outside the install directory, so the copy never
        // overwrites the running script.
        var script = Path.Combine(launcherDir, "swap.cmd");
        File.WriteAllText(script, SelfUpdateDecision.BuildSwapScript(
            Environment.ProcessId,
            staging,
            targetDir,
            currentExe,
            FailureMarkerPath(layout)));

        // Only Windows has cmd.exe; elsewhere the update stays staged and the launcher keeps running.
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The swap script needs cmd.exe, which only Windows has; the update stays staged in " + staging + ".");
        // Started detached through the shell; the caller must exit after true, since the script
        // waits up to 60 seconds for this PID and otherwise gives up.
        Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
        {
            UseShellExecute = true,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        });
        return true;
    }

    public static string FailureMarkerPath(InstallLayout layout)
        => Path.Combine(layout.Root, "launcher", SelfUpdateDecision.FailureMarkerFileName);

    /// <summary>
    /// Reads and deletes a failure marker left by a previous run's swap script.
    /// </summary>
    public static string? ConsumeFailureMarker(InstallLayout layout)
    {
        var path = FailureMarkerPath(layout);
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }
            var text = File.ReadAllText(path).Trim();
            File.Delete(path);
            // An empty marker still counts as a failure, so the GUI always gets a non-empty
            // message to show.
            return text.Length == 0 ? "swap failed" : text;
        }
        catch
        {
            // Any read or delete error is treated as no marker rather than blocking startup.
            return null;
        }
    }

    internal static bool IsWritable(string directory)
    {
        try
        {
            // A random name avoids clashing with an existing file, and CreateNew fails instead of
            // overwriting one.
            var probe = Path.Combine(directory, ".aldeto-write-probe-" + Guid.NewGuid().ToString("N"));
            // DeleteOnClose removes the probe file as soon as the stream is disposed, leaving
            // nothing behind.
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
            {
            }
            return true;
        }
        catch
        {
            return false;
        }
    }
}

internal static class SelfUpdateDecision
{
    public const string FailureMarkerFileName = "self-update-failed.txt";

    public static bool ShouldSelfUpdate(string currentLauncherVersion, string minLauncherVersion)
    {
        if (string.IsNullOrWhiteSpace(minLauncherVersion))
        {
            return false;
        }
        // A version that fails to parse on either side never forces an update.
        return SemVer.TryCompare(currentLauncherVersion, minLauncherVersion, out var order) && order < 0;
    }

    public static SelfUpdateKind Classify(
        string currentLauncherVersion,
        string minLauncherVersion,
        string availableLauncherVersion)
    {
        // Required takes precedence over Available, so a forced update is never downgraded to
        // optional.
        if (ShouldSelfUpdate(currentLauncherVersion, minLauncherVersion))
        {
            return SelfUpdateKind.Required;
        }
        if (!string.IsNullOrWhiteSpace(availableLauncherVersion)
            && SemVer.TryCompare(currentLauncherVersion, availableLauncherVersion, out var order)
            && order < 0)
        {
            return SelfUpdateKind.Available;
        }
        return SelfUpdateKind.None;
    }

    /// <summary>Batch script that swaps the install directory after the launcher exits.</summary>
    public static string BuildSwapScript(
        int pid,
        string stagingDir,
        string targetDir,
        string targetExe,
        string failureMarkerPath)
    {
        // '%' in a batch file starts a variable expansion; double it so paths stay literal.
        stagingDir = (stagingDir ?? string.Empty).Replace("%", "%%");
        // Every path reaches the script, including the marker path and exe, so each one is escaped
        // the same way.
        targetDir = (targetDir ?? string.Empty).Replace("%", "%%");
        targetExe = (targetExe ?? string.Empty).Replace("%", "%%");
        failureMarkerPath = (failureMarkerPath ?? string.Empty).Replace("%", "%%");
        // Exit codes: 0 copied, 1 copy failed but the old exe is relaunched, 2 the launcher never
        // exited and nothing is relaunched.
        var script = new List<string>
        {
            "@echo off",
            "setlocal",
            "set /a tries=0",
            ":waitloop",
            $"tasklist /FI \"PID eq {pid}\" 2>NUL | find \"{pid}\" >NUL",
            "if not \"%ERRORLEVEL%\"==\"0\" goto swap",
            "set /a tries+=1",
            "if %tries% GEQ 60 goto stillrunning",
            "timeout /t 1 /nobreak >NUL",
            "goto waitloop",
            ":swap",
            $"robocopy \"{stagingDir}\" \"{targetDir}\" /E /R:3 /W:1 >NUL",
            "if %ERRORLEVEL% GEQ 8 goto copyfailed",
            "start \"\" \"" + targetExe + "\"",
            "rmdir /s /q \"" + stagingDir + "\" >NUL 2>&1",
            "del \"%~f0\" >NUL 2>&1",
            "exit /b 0",
            ":copyfailed",
            $"echo swap failed: robocopy exit %ERRORLEVEL% copying into \"{targetDir}\" > \"{failureMarkerPath}\"",
            "start \"\" \"" + targetExe + "\"",
            "rmdir /s /q \"" + stagingDir + "\" >NUL 2>&1",
            "del \"%~f0\" >NUL 2>&1",
            "exit /b 1",
            ":stillrunning",
            $"echo swap skipped: launcher PID {pid} still running after 60 s > \"{failureMarkerPath}\"",
            "rmdir /s /q \"" + stagingDir + "\" >NUL 2>&1",
            "del \"%~f0\" >NUL 2>&1",
            "exit /b 2",
            string.Empty,
        };
        // CRLF line endings for cmd.exe; the trailing empty entry ends the file with a newline.
        return string.Join("\r\n", script);
    }
}
