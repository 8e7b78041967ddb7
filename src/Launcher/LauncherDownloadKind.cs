/*
 * What a download fetches: nothing, full client, content repair, launcher.
 */
namespace BrileTec.Launcher;

internal enum LauncherDownloadKind
{
    None = 0,
    FullClient = 1,
    ContentRepair = 2,
    Launcher = 3,
}
