/*
 * Keeps a guest identity as JSON files: a long-lived profile key in guest.json under the state
 * directory, and a short-lived session token minted by posting that key to the accounts service.
 * EnsureProfile creates or adopts the key and mirrors it into the version directory. MintAsync
 * depends on it, checks the server reply against a SHA-256 of the key, and stores the session in
 * the state directory and, given a version, in that version's directory too. Readers go through
 * ValidSession, which drops any session whose subject or fingerprint no longer matches the current
 * key. Every file is written to a temp file and then moved into place.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrileTec.Launcher;

/// <summary>
/// A guest has TWO identities: the PROFILE is the long-lived key (guest.json), the
/// SESSION is a short-lived Token minted from it. The key is kept once created; only
/// the session Token rotates.
/// </summary>
internal static class LauncherGuestSession
{
    public const string SessionFileName = "guest-session.json";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, so the stored files
    /// and the server reply share one naming scheme.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private sealed record Profile(string Name, string Token);

    /// <summary>
    /// SecretFingerprint holds the fingerprint of the key the session was minted under, so
    /// replacing the key invalidates the session.
    /// </summary>
    private sealed record Session(string UserId, string DisplayName, string Token, DateTime ExpiresUtc,
                                  DateTime MintedUtc, string SecretFingerprint);

    private sealed record MintResponse(string Subject, string DisplayName, string Token, long ExpiresAtUnix);

    public static string DefaultDisplayName(InstallLayout layout)
    {
        var profile = Read<Profile>(Path.Combine(layout.StateDir, "guest.json"));
        if (profile is null || string.IsNullOrWhiteSpace(profile.Token)) return LauncherLocalization.Get("gui.account.guest");
        if (!string.IsNullOrWhiteSpace(profile.Name)) return profile.Name;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(profile.Token.Trim()));
        // The first two hash bytes form a 16-bit number, reduced modulo 9900 and offset by 100, so
        // names run from Guest100 to Guest9999; bytes 0x01 and 0x02 give 258, which becomes
        // Guest358.
        return $"Guest{100 + (((hash[0] << 8) | hash[1]) % 9900)}";
    }

    public static string IdentityCacheKey(InstallLayout layout)
    {
        var profile = Read<Profile>(Path.Combine(layout.StateDir, "guest.json"));
        // Returns a 12-hex-character fingerprint that changes whenever the key changes, or "none"
        // when there is no usable key.
        return profile is { Token.Length: > 0 } ? Fingerprint(profile.Token) : "none";
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over the trimmed secret, cut to its first 12 characters (48 bits).
    /// </summary>
    public static string Fingerprint(string secret)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(secret.Trim()))
        )[..12];

    public static bool EnsureProfile(InstallLayout layout, string version)
    {
        try
        {
            var shared = Path.Combine(layout.StateDir, "guest.json");
            if (!File.Exists(shared))
            {
                Profile existing = null;
                // When the shared profile is absent, adopt this version's own profile
                // instead of generating a new key.
                if (!string.IsNullOrWhiteSpace(version)) existing = Read<Profile>(Path.Combine(layout.VersionDir(version), "guest.json"));
                // A new key is a 32-character hex GUID with an empty name, so MintAsync later
                // fills in the server's display name.
                Write(layout.StateDir, "guest.json", existing is { Token.Length: > 0 } ? existing
                    : new Profile(string.Empty, Guid.NewGuid().ToString("N")));
            }
            // The file is read back from disk, so an adopted, newly created or pre-existing
            // profile is checked the same way.
            var profile = Read<Profile>(shared);
            if (profile is null || string.IsNullOrWhiteSpace(profile.Token)) return false;
            // The version directory gets a copy that matches the shared key.
            if (!string.IsNullOrWhiteSpace(version))
                Write(layout.VersionDir(version), "guest.json", profile);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    public static GuestSessionDisplay? ReadSession(InstallLayout layout)
    {
        var session = ValidSession(layout);
        return session is null ? null : new GuestSessionDisplay(session.UserId, session.DisplayName, session.ExpiresUtc);
    }

    /// <summary>
    /// true while this guest's session exists and stays valid for at least
    /// <paramref name="minRemaining"/>. Reads the session file content only — never
    /// logs or returns the token.
    /// </summary>
    public static bool HasLiveSession(InstallLayout layout, TimeSpan minRemaining)
        => ValidSession(layout)?.ExpiresUtc is { } expires && expires > DateTime.UtcNow.Add(minRemaining);

    /// <summary>
    /// The session's token, already validated by ValidSession. NEVER logged.
    /// </summary>
    internal static string? TryReadBearer(InstallLayout layout)
        => ValidSession(layout) is { Token.Length: > 0 } session ? session.Token : null;

    /// <summary>
    /// Reuses a session that stays valid for at least seven more days; otherwise mints a new one.
    /// </summary>
    public static Task<LauncherDeviceCode.ExchangeOutcome> EnsureLiveAsync(InstallLayout layout, string version, CancellationToken ct = default)
        => HasLiveSession(layout, TimeSpan.FromDays(7))
            ? Task.FromResult(LauncherDeviceCode.ExchangeOutcome.Ok(ReadSession(layout)!.DisplayName))
            : MintAsync(layout, version, client: null, ct);

    public static async Task<LauncherDeviceCode.ExchangeOutcome> MintAsync(InstallLayout layout, string version,
                                                                          HttpClient? client = null, CancellationToken ct = default)
    {
        if (!EnsureProfile(layout, version)) return Failed();
        var profile = Read<Profile>(Path.Combine(layout.StateDir, "guest.json"))!;
        // A client is created only when the caller supplies none. It has redirects disabled and a
        // 15-second timeout, and only this owned client is disposed.
        using var ownedHttp = client is null ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
                                             { Timeout = TimeSpan.FromSeconds(15) } : null;
        try
        {
            var http = client ?? ownedHttp!;
            using var response = await http.PostAsJsonAsync(
                AccountsService.BaseUrl + "/api/aldeto/guest/token",
                new { token = profile.Token, name = profile.Name, product = "WellaTec" }, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return Failed();
            var parsed = await response.Content.ReadFromJsonAsync<MintResponse>(Json, ct).ConfigureAwait(false);
            // The expected subject is "guest:" plus the first 40 hex characters of SHA-256 over
            // the trimmed key, which is the same rule ValidSession applies.
            var expectedSubject = "guest:" + Convert.ToHexStringLower(
                SHA256.HashData(Encoding.UTF8.GetBytes(profile.Token.Trim()))
            )[..40];
            // The token must be non-empty and have exactly three dot-separated parts, or the reply
            // is rejected.
            if (parsed is null || parsed.Subject != expectedSubject || string.IsNullOrWhiteSpace(parsed.Token) ||
                parsed.Token.Split('.').Length != 3 || string.IsNullOrWhiteSpace(parsed.DisplayName)) return Failed();
            var expires = DateTimeOffset.FromUnixTimeSeconds(parsed.ExpiresAtUnix).UtcDateTime;
            // A session that expires within the next hour counts as a failure rather than being
            // stored.
            if (expires <= DateTime.UtcNow.AddHours(1)) return Failed();
            // If guest.json was replaced or removed during the request, the reply is discarded so
            // that it is not saved against a different key.
            if (Read<Profile>(Path.Combine(layout.StateDir, "guest.json"))?.Token != profile.Token) return Failed();
            var session = new Session(parsed.Subject, parsed.DisplayName, parsed.Token, expires, DateTime.UtcNow,
                                      Fingerprint(profile.Token));
            Write(layout.StateDir, SessionFileName, session);
            // A profile without a name takes the server's display name, so later display calls
            // show it.
            if (string.IsNullOrWhiteSpace(profile.Name))
            {
                profile = profile with { Name = parsed.DisplayName };
                Write(layout.StateDir, "guest.json", profile);
            }
            if (!string.IsNullOrWhiteSpace(version))
            {
                Write(layout.VersionDir(version), "guest.json", profile);
                Write(layout.VersionDir(version), SessionFileName, session);
            }
            return LauncherDeviceCode.ExchangeOutcome.Ok(parsed.DisplayName);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                                         or IOException or UnauthorizedAccessException or JsonException
                                         or ArgumentException)
        {
            return Failed();
        }
    }

    public static void ClearSession(InstallLayout layout, string version) => Clear(layout, version, [SessionFileName]);
    public static void ResetIdentity(InstallLayout layout, string version) => Clear(layout, version, [SessionFileName, "guest.json"]);

    /// <summary>
    /// Deletes each named file from the state directory and, given a version, from its version
    /// directory, skipping files that do not exist.
    /// </summary>
    private static void Clear(InstallLayout layout, string version, string[] names)
    {
        var roots = new List<string> { layout.StateDir };
        if (!string.IsNullOrWhiteSpace(version)) roots.Add(layout.VersionDir(version));
        foreach (var directory in roots)
            foreach (var name in names)
            {
                var path = Path.Combine(directory, name);
                if (File.Exists(path)) File.Delete(path);
            }
    }

    /// <summary>
    /// Returns null when the profile or session is missing, expired, malformed, or derived from a
    /// key other than the current one; otherwise returns the stored session unchanged.
    /// </summary>
    private static Session? ValidSession(InstallLayout layout)
    {
        var profile = Read<Profile>(Path.Combine(layout.StateDir, "guest.json"));
        var session = Read<Session>(Path.Combine(layout.StateDir, SessionFileName));
        return profile is null || string.IsNullOrWhiteSpace(profile.Token) || session is null ||
               session.ExpiresUtc <= DateTime.UtcNow || string.IsNullOrWhiteSpace(session.Token) ||
               session.Token.Split('.').Length != 3 ||
               session.UserId != "guest:" + Convert.ToHexStringLower(
                   SHA256.HashData(Encoding.UTF8.GetBytes(profile.Token.Trim()))
               )[..40] ||
               // A guest SESSION is bound to the fingerprint of the profile key it was minted under.
               session.SecretFingerprint != Fingerprint(profile.Token) ? null : session;
    }

    private static T? Read<T>(string path)
    {
        // A missing file, an unreadable file or malformed JSON all yield default, which is null
        // for the record types.
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) : default; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return default; }
    }

    private static void Write<T>(string directory, string file, T value)
    {
        Directory.CreateDirectory(directory);
        // Each write uses its own uniquely named temp file, and the move with overwrite replaces
        // the target in one step; the finally block removes the temp file if writing or moving
        // threw.
        var path = Path.Combine(directory, file); var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try { File.WriteAllText(temp, JsonSerializer.Serialize(value, Json)); File.Move(temp, path, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private static LauncherDeviceCode.ExchangeOutcome Failed()
        => LauncherDeviceCode.ExchangeOutcome.Failed(LauncherLocalization.Get("launcher.guest.mintFailed"));
}
