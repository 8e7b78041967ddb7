namespace BrileTec.Launcher;

/// <summary>The launcher's start: data paths, resume arguments, settings, language, view, then the flow.</summary>
internal static class Program
{
    public static string LauncherVersion =>
        typeof(Program).Assembly.GetName().Version is { } v ? v.ToString(3) : "0.0.0";

    public static async Task<int> Main(string[] args)
    {
        try
        {
            LauncherDataPaths.Configure(args);
        }
        catch (ArgumentException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }
        var resume = ContentRefreshResume.Parse(args);
        var settings = LauncherSettings.Load();
        LauncherLocalization.Initialize(settings.Language);
        var config = LauncherConfig.Load();
#if WINDOWS
        // The GUI takes its install root without prompting; a window that cannot start falls back to the console.
        var gui = args.Contains("--gui") || (!args.Contains("--no-gui") && settings.PreferGui);
        if (gui && OperatingSystem.IsWindows() && WebViewUi.IsSupported &&
            await GuiShell.RunAsync(config, resume, LauncherDataPaths.IsIsolated
                ? new InstallLayout(LauncherDataPaths.InstallRoot) : InstallLocationPrompt.ResolveDefault()) is { } guiCode)
            return guiCode;
#endif
        ILauncherView view = ConsoleView.Open();
        view.Banner(LauncherVersion, config.Repo);
        try
        {
            var layout = InstallLocationPrompt.Resolve();
            return await new LauncherFlow(view, config, resume, gui: false).RunAsync(layout);
        }
        catch (Exception ex)
        {
            view.Fatal(ex);
            // Input that cannot be read (a terminal this process does not hold) ends here too.
            try { view.Pause(LauncherLocalization.Get("launcher.pressEnter")); } catch (IOException) { }
            return 1;
        }
    }
}
