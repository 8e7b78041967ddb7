using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using Talnodor.AldetoEditor.Studio;
using L = BrileTec.Launcher.LauncherLocalization;

namespace BrileTec.Launcher;

/// <summary>
/// Open Studio: installs the release the client manifest's <c>studio</c> entry names into
/// root/&lt;release sha256&gt;, selects it through current-build.txt and starts the editor. A
/// release is installed only after its download matches the size and SHA-256 the manifest names
/// and its files match its editor-build.json; anything else leaves the installations untouched.
/// </summary>
internal static class StudioLauncher
{
    private const string SelectionFile = "current-build.txt";

    /// <summary>Whether the editor was started, and the message that says so or names the refusal.</summary>
    public static async Task<(bool Opened, string Message)> OpenAsync(ILauncherView view, LauncherManifest? manifest, string? installRoot = null)
    {
        if (manifest?.Studio is not { } release || string.IsNullOrWhiteSpace(release.AssetUrl) ||
            release.Sha256 is not { Length: 64 } || !release.Sha256.All(Uri.IsHexDigit))
            return (false, L.Get("launcher.studio.unavailable"));
        var root = Path.GetFullPath(installRoot ?? StudioInstallationSelection.DefaultRoot);
        var id = release.Sha256.ToLowerInvariant();
        try
        {
            Directory.CreateDirectory(root);
            var target = EditorBuildManifest.ContainedFile(root, id);
            EditorBuildManifest? build = null;
            if (Directory.Exists(target))
            {
                // An installed build is used again only while it still verifies; else it is replaced.
                try { build = StudioInstallation.Verify(target); }
                catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException) { LauncherLog.Write("studio install damaged: " + ex.Message); }
            }
            if (build is null && await InstallAsync(view, release, root, target) is { } refused) return (false, refused);
            build ??= StudioInstallation.Verify(target);
            Select(root, id);
            var executable = EditorBuildManifest.ContainedFile(target, OperatingSystem.IsWindows() ? "AldetoStudio.exe" : "AldetoStudio");
            if (!File.Exists(executable)) return (false, L.Format("launcher.studio.failed", ("message", executable)));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(executable, File.GetUnixFileMode(executable) | UnixFileMode.UserExecute);
            using var process = Process.Start(new ProcessStartInfo(executable) { WorkingDirectory = target, UseShellExecute = false });
            LauncherLog.Write("studio started: " + target);
            var name = string.IsNullOrEmpty(build.Identity.BuildId) ? id : build.Identity.BuildId;
            return (true, L.Format("launcher.studio.opened", ("build", name[..Math.Min(12, name.Length)])));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or JsonException
                                   or Win32Exception or InvalidOperationException)
        {
            LauncherLog.Write("studio: " + ex.Message);
            return (false, L.Format("launcher.studio.failed", ("message", ex.Message)));
        }
    }

    /// <summary>Downloads, verifies and extracts the release beside the target, then moves it into place; a message when refused.</summary>
    private static async Task<string?> InstallAsync(ILauncherView view, StudioReleaseDescriptor release, string root, string target)
    {
        var stamp = Guid.NewGuid().ToString("N");
        var zip = EditorBuildManifest.ContainedFile(root, "download-" + stamp + ".zip");
        var staging = EditorBuildManifest.ContainedFile(root, "stage-" + stamp);
        try
        {
            view.Step(L.Get("launcher.studio.downloading"));
            try
            {
                await Downloader.DownloadAsync(release.AssetUrl, zip, new LauncherFlow.ViewProgress(view));
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or UriFormatException or InvalidOperationException)
            {
                view.ProgressBarDone();
                return L.Format("launcher.downloadFailed", ("message", ex.Message));
            }
            view.ProgressBarDone();
            view.Step(L.Get("launcher.verifying"));
            if (new FileInfo(zip).Length != release.SizeBytes || !Downloader.VerifyRequiredSha256(zip, release.Sha256))
                return L.Get("launcher.integrityFailed");
            view.Step(L.Format("launcher.installingTo", ("directory", target)));
            try
            {
                SafeZip.ExtractWithBudget(zip, staging, maxEntryCount: 20000);
                StudioInstallation.Verify(staging);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or JsonException)
            {
                LauncherLog.Write("studio release refused: " + ex.Message);
                return L.Get("launcher.integrityFailed");
            }
            if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
            Directory.Move(staging, target);
            return null;
        }
        finally
        {
            if (File.Exists(zip)) File.Delete(zip);
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        }
    }

    /// <summary>Points current-build.txt at the install; a previous selection is cleared only while it still holds what was read.</summary>
    private static void Select(string root, string id)
    {
        var pointer = EditorBuildManifest.ContainedFile(root, SelectionFile);
        if (File.Exists(pointer))
        {
            var current = File.ReadAllText(pointer);
            if (current == id) return;
            StudioInstallationSelection.Clear(root, current);
        }
        var temporary = pointer + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, id);
        try { File.Move(temporary, pointer); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
