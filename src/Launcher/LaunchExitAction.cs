/*
 * Nine actions with fixed values from zero to eight. Relaunch actions are paired with exhausted
 * counterparts.
 */
namespace BrileTec.Launcher;

internal enum LaunchExitAction
{
    Passthrough = 0,
    ReloginAccount = 1,
    ReloginGuestRemint = 2,
    ReloginGuestExhausted = 3,
    RelaunchForContentRefresh = 4,
    ContentRefreshExhausted = 5,
    RelaunchForUpdate = 6,
    UpdateExhausted = 7,
    RestartPreparation = 8,
}
