/*
 * Why an update runs, from first installation to integrity repair. None is zero.
 */
namespace BrileTec.Launcher;

internal enum LauncherUpdateReason
{
    None = 0,
    FirstInstallation = 1,
    GameVersionUpgrade = 2,
    MinimumClientEnforcement = 3,
    ChannelSwitch = 4,
    SameVersionArtifactChange = 5,
    ContentOnlyRepair = 6,
    LauncherSelfUpdate = 7,
    IntegrityRepair = 8,
}
