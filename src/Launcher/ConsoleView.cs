namespace BrileTec.Launcher;

/// <summary>
/// The console presentation of the launcher, backed by the existing <see cref="LauncherUi"/> console
/// primitives. Launcher decisions should reach the user through an <see cref="ILauncherView"/>, with
/// <see cref="WebViewUi"/> (the WinForms GUI) as the richer implementation and this console adapter
/// behind it.
/// </summary>
internal sealed class ConsoleView : ILauncherView
{
    /// <summary>
    /// Each member forwards to the matching LauncherUi call unchanged, so the console output stays
    /// the same whichever view type the caller holds.
    /// </summary>
    public void Initialize() => LauncherUi.Initialize();

    /// <summary>A view on the console, attached or opened first on Windows: the console launcher's, and the GUI's text login menu.</summary>
    public static ConsoleView Open()
    {
        if (OperatingSystem.IsWindows()) ConsoleWindow.Ensure();
        var view = new ConsoleView();
        view.Initialize();
        return view;
    }

    public void Banner(string version, string source) => LauncherUi.Banner(version, source);

    public void Section(string title) => LauncherUi.Section(title);

    public void Step(string msg) => LauncherUi.Step(msg);

    public void Info(string msg) => LauncherUi.Info(msg);

    public void Success(string msg) => LauncherUi.Success(msg);

    public void Warn(string msg) => LauncherUi.Warn(msg);

    public void Error(string msg) => LauncherUi.Error(msg);

    public void Blank() => LauncherUi.Blank();

    public void Option(string key, string label, string? hint = null) => LauncherUi.Option(key, label, hint);

    public void ProgressBar(double fraction) => LauncherUi.ProgressBar(fraction);

    public void ProgressBarDone() => LauncherUi.ProgressBarDone();

    public string Ask(string prompt) => LauncherUi.Ask(prompt);

    public bool Confirm(string question) => LauncherUi.Confirm(question);

    public void Pause(string? msg = null) => LauncherUi.Pause(msg);

    public void Fatal(Exception ex) => LauncherUi.Fatal(ex);
}
