namespace BrileTec.Launcher;

/// <summary>What may be shown of a guest session: never its token.</summary>
internal sealed record GuestSessionDisplay(string UserId, string DisplayName, DateTime ExpiresUtc);
