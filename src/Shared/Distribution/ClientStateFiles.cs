/*
 * Fixed names of client state files, with Names listing all six in declaration order.
 */
namespace BrileTec.Shared.Distribution;

public static class ClientStateFiles
{
    public const string TalnodorSession = "talnodor.json";
    public const string GuestProfile = "guest.json";
    public const string GuestSession = "guest-session.json";
    public const string ClientSettings = "client.settings.json";
    public const string CompanionKey = "companion.key";
    public const string GraphicsReadiness = "graphics-readiness.json";
    public static IReadOnlyList<string> Names { get; } = [
        TalnodorSession, GuestProfile, GuestSession, ClientSettings, CompanionKey, GraphicsReadiness];
}
