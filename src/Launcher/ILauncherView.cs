/*
 * Declares the output and prompt calls the launcher flow makes. WebViewUi implements them by
 * toasting or ignoring text, answering Ask with an empty string and Confirm with true.
 */
namespace BrileTec.Launcher;

/// <summary>Output and prompt surface the launcher flow talks to, console or GUI.</summary>
internal interface ILauncherView
{
    void Initialize();

    void Banner(string version, string source);

    void Section(string title);

    void Step(string msg);

    void Info(string msg);

    void Success(string msg);

    void Warn(string msg);

    void Error(string msg);

    void Blank();

    void Option(string key, string label, string? hint = null);

    void ProgressBar(double fraction);

    void ProgressBarDone();

    string Ask(string prompt);

    bool Confirm(string question);

    void Pause(string? msg = null);

    void Fatal(Exception ex);
}
