/*
 * Four install or upgrade plans, with fixed values zero to three.
 */
namespace BrileTec.Launcher;

internal enum LaunchPlan
{
    Install = 0,
    UpToDate = 1,
    ForcedUpgrade = 2,
    OptionalUpgrade = 3,
}
