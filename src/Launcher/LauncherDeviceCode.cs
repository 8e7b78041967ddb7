namespace BrileTec.Launcher;

/// <summary>Account sign-in with the pairing code the website shows.</summary>
internal static class LauncherDeviceCode
{
    /// <summary>A sign-in or guest mint result: the display name on success, else the message to show.</summary>
    internal sealed record ExchangeOutcome(bool Success, string? DisplayName, string? Message)
    {
        public static ExchangeOutcome Ok(string name) => new(true, name, null);

        public static ExchangeOutcome Failed(string message) => new(false, null, message);
    }
}
