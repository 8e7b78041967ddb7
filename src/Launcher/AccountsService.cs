namespace BrileTec.Launcher;

/// <summary>
/// Where the accounts service lives. WELLATEC_ACCOUNTS_URL points the launcher at another host
/// (a stand-in on this machine, say); without it the production address stays the default.
/// </summary>
internal static class AccountsService
{
    public const string DefaultBaseUrl = "https://accounts.example";

    public const string UrlVariable = "WELLATEC_ACCOUNTS_URL";

    /// <summary>Read on every call, so a changed variable takes effect without a restart.</summary>
    public static string BaseUrl => Environment.GetEnvironmentVariable(UrlVariable) is { } url && !string.IsNullOrWhiteSpace(url)
        ? url.Trim().TrimEnd('/')
        : DefaultBaseUrl;
}
