/*
 * Names the type field of each JSON message WebViewUi posts to the page. Each Post method
 * serializes an anonymous object that takes its type from one of these.
 */
namespace BrileTec.Launcher;

/// <summary>Message types the host posts to the bundled UI.</summary>
internal static class HostMessage
{
    public const string Phase = "phase";
    public const string Progress = "progress";
    public const string Verify = "verify";
    public const string Version = "version";
    public const string Account = "account";
    public const string SignIn = "signIn";
    public const string Servers = "servers";
    public const string Characters = "characters";
    public const string Ping = "ping";
    public const string Settings = "settings";
    public const string GameSettings = "gameSettings";
    public const string I18n = "i18n";
    public const string Toast = "toast";
    /// <summary>
    /// ApplyFit posts this after each fit, with a factor between 0.5 and 1.0.
    /// </summary>
    public const string Scale = "scale";
    public const string Studio = "studio";
}
