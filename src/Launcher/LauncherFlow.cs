namespace BrileTec.Launcher;

internal sealed class LauncherFlow(ILauncherView view, ResolvedLauncherConfig config, ContentRefreshResume resume, bool gui)
{
    public Task<int> RunAsync(InstallLayout layout) => Task.FromResult(0);
}
