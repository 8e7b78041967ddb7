/*
 * Compares the installed version and identity against a manifest to pick an install, upgrade,
 * repair or no action, along with its reason, download kind and size. Checks run in a fixed order
 * (no install, minimum build, version, artifact id, content hash), and the first match wins.
 */
using System.Text.Json;

namespace BrileTec.Launcher;

internal sealed record LauncherUpdateDecision(
    LaunchPlan Plan,
    LauncherUpdateReason Reason,
    LauncherDownloadKind DownloadKind,
    long DownloadSizeBytes)
{
    public static LauncherUpdateDecision Resolve(
        string? installedVersion,
        ClientInstallIdentity? installedIdentity,
        LauncherManifest manifest,
        bool channelChanged = false)
    {
        // A manifest without a size reports zero bytes for full downloads.
        var size = manifest.SizeBytes ?? 0;
        if (installedVersion is null)
        {
            return new LauncherUpdateDecision(
                LaunchPlan.Install,
                channelChanged ? LauncherUpdateReason.ChannelSwitch : LauncherUpdateReason.FirstInstallation,
                LauncherDownloadKind.FullClient,
                size);
        }

        if (!string.IsNullOrWhiteSpace(manifest.MinClientBuild))
        {
            // If TryCompare fails, the minimum check is skipped; otherwise an installed 1.2.0
            // against a minimum of 1.3.0 forces a full upgrade.
            if (SemVer.TryCompare(installedVersion, manifest.MinClientBuild, out var minimum) && minimum < 0)
                return new LauncherUpdateDecision(
                    LaunchPlan.ForcedUpgrade,
                    LauncherUpdateReason.MinimumClientEnforcement,
                    LauncherDownloadKind.FullClient,
                    size);
        }

        // Versions that cannot be compared leave the client up to date with nothing to download.
        if (!SemVer.TryCompare(installedVersion, manifest.Version, out var comparison))
            return new LauncherUpdateDecision(
                LaunchPlan.UpToDate,
                LauncherUpdateReason.None,
                LauncherDownloadKind.None,
                0);

        if (comparison < 0)
            return new LauncherUpdateDecision(
                manifest.Mandatory == false ? LaunchPlan.OptionalUpgrade : LaunchPlan.ForcedUpgrade,
                LauncherUpdateReason.GameVersionUpgrade,
                LauncherDownloadKind.FullClient,
                size);
        if (comparison > 0)
            return new LauncherUpdateDecision(
                LaunchPlan.UpToDate,
                LauncherUpdateReason.None,
                LauncherDownloadKind.None,
                0);

        // At equal versions, a differing artifact id forces a full reinstall; letter case is
        // ignored, and the check is skipped when either side has no id.
        if (!string.IsNullOrWhiteSpace(manifest.ArtifactId)
            && !string.IsNullOrWhiteSpace(installedIdentity?.ArtifactId)
            && !string.Equals(manifest.ArtifactId, installedIdentity.ArtifactId, StringComparison.OrdinalIgnoreCase))
            return new LauncherUpdateDecision(
                LaunchPlan.ForcedUpgrade,
                LauncherUpdateReason.SameVersionArtifactChange,
                LauncherDownloadKind.FullClient,
                size);

        // A differing hash keeps the plan UpToDate but requests a content repair with zero
        // full-download bytes.
        if (!string.IsNullOrWhiteSpace(manifest.ContentHash)
            && !string.IsNullOrWhiteSpace(installedIdentity?.ContentHash)
            && !string.Equals(manifest.ContentHash, installedIdentity.ContentHash, StringComparison.OrdinalIgnoreCase))
            return new LauncherUpdateDecision(
                LaunchPlan.UpToDate,
                LauncherUpdateReason.ContentOnlyRepair,
                LauncherDownloadKind.ContentRepair,
                0);

        return new LauncherUpdateDecision(
            LaunchPlan.UpToDate,
            LauncherUpdateReason.None,
            LauncherDownloadKind.None,
            0);
    }
}
