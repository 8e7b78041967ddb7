/*
 * Names the intent types the bundled page posts to the host as the type field of a web message.
 * WebViewUi's message handler acts on ready, minimize and close itself and queues everything else,
 * including ready, for NextIntentAsync.
 */
namespace BrileTec.Launcher;

/// <summary>Intent types the bundled UI posts to the host.</summary>
internal static class HostIntent
{
    /// <summary>
    /// When this intent arrives, WebViewUi completes its startup wait, so StartAsync returns only
    /// after the page sends it.
    /// </summary>
    public const string Ready = "ready";
    public const string Play = "play";
    public const string Verify = "verify";
    public const string Server = "server";
    public const string SignIn = "signIn";
    public const string SignOut = "signout";
    public const string ResetGuest = "resetGuest";
    public const string SelectCharacter = "selectCharacter";
    public const string DeleteCharacter = "deleteCharacter";
    public const string CancelDeletion = "cancelDeletion";
    public const string RefreshCharacters = "refreshCharacters";
    public const string OpenUrl = "openUrl";
    public const string OpenFolder = "openFolder";
    public const string SetSetting = "setSetting";
    public const string OpenStudio = "openStudio";
    public const string ImportStudio = "importStudio";
    public const string CreateWorld = "createWorld";
    public const string PlayWorld = "playWorld";
    public const string UpgradeWorld = "upgradeWorld";
    public const string RestoreWorld = "restoreWorld";
    public const string ReturnOfficial = "returnOfficial";
    /// <summary>
    /// WebViewUi matches "minimize" and "close" as literals and acts on the window directly, so
    /// these two never reach NextIntentAsync.
    /// </summary>
    public const string Minimize = "minimize";
    public const string Close = "close";
}
