using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BrileTec.Shared.Distribution;
using BrileTec.Shared.IO;

namespace BrileTec.Launcher;

/// <summary>The account session saved after a sign-in: never log its token.</summary>
internal sealed record AccountSession(string DisplayName, string Token, string? UserId);

/// <summary>Account sign-in with the pairing code the website shows.</summary>
internal static class LauncherDeviceCode
{
    /// <summary>A sign-in or guest mint result: the display name on success, else the message to show.</summary>
    internal sealed record ExchangeOutcome(bool Success, string? DisplayName, string? Message)
    {
        public static ExchangeOutcome Ok(string name) => new(true, name, null);

        public static ExchangeOutcome Failed(string message) => new(false, null, message);
    }

    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ23456789";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private sealed record SavedSession(string Token, string? DisplayName, string? UserId, DateTime SavedUtc);

    /// <summary>Six characters from A-Z and 2-9, after trimming and upper-casing.</summary>
    public static bool IsWellFormed(string? code)
        => Normalize(code) is { Length: 6 } normalized && normalized.All(c => Alphabet.Contains(c));

    public static async Task<ExchangeOutcome> ExchangeAsync(InstallLayout layout, string? version, string? code,
                                                            HttpClient? client = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(code)) return Failed("signIn.codeMissing");
        if (!IsWellFormed(code)) return Failed("signIn.invalidCode");
        // As with the guest mint, a client built here follows no redirect, so the code is never
        // replayed to another host, and it gives up after 15 seconds.
        using var ownedHttp = client is null ? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
                                             { Timeout = TimeSpan.FromSeconds(15) } : null;
        try
        {
            using var response = await (client ?? ownedHttp!).PostAsJsonAsync(
                AccountsService.BaseUrl + "/api/aldeto/device/exchange", new { code = Normalize(code) }, ct).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return FromStatus((int)response.StatusCode, ReadString(body, "error"));
            var token = ReadString(body, "token");
            if (string.IsNullOrWhiteSpace(token)) return Failed("signIn.emptyToken");
            var name = ReadString(body, "displayName") ?? string.Empty;
            var session = new SavedSession(token, name, ReadString(body, "userId"), DateTime.UtcNow);
            try
            {
                Write(layout.StateDir, session);
                if (!string.IsNullOrWhiteSpace(version)) Write(layout.VersionDir(version), session);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return Failed("signIn.writeFailed");
            }
            return ExchangeOutcome.Ok(name);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return Failed("signIn.canceled");
        }
        // HttpClient reports its own timeout as a cancellation the caller did not ask for.
        catch (TaskCanceledException)
        {
            return Failed("signIn.timeout");
        }
        catch (HttpRequestException)
        {
            return Failed("signIn.unreachable");
        }
    }

    public static AccountSession? ReadSession(InstallLayout layout)
    {
        try
        {
            var path = Path.Combine(layout.StateDir, ClientStateFiles.TalnodorSession);
            var saved = File.Exists(path) ? JsonSerializer.Deserialize<SavedSession>(File.ReadAllText(path), Json) : null;
            return saved is null || string.IsNullOrWhiteSpace(saved.Token) ? null
                : new AccountSession(saved.DisplayName ?? string.Empty, saved.Token, saved.UserId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Removes the session from the state folder and, when a version is given, its folder.</summary>
    public static void SignOut(InstallLayout layout, string? version)
    {
        var roots = new List<string> { layout.StateDir };
        if (!string.IsNullOrWhiteSpace(version)) roots.Add(layout.VersionDir(version));
        foreach (var directory in roots)
        {
            var path = Path.Combine(directory, ClientStateFiles.TalnodorSession);
            if (File.Exists(path)) File.Delete(path);
        }
    }

    /// <summary>
    /// The error names of the body come first, since a 404 means either an unknown code or a
    /// service without the pairing endpoint.
    /// </summary>
    private static ExchangeOutcome FromStatus(int status, string? error) => (status, error) switch
    {
        (_, "code_not_found") => Failed("signIn.codeNotFound"),
        (_, "code_used") => Failed("signIn.codeUsed"),
        (410, _) or (_, "code_expired") => Failed("signIn.codeExpired"),
        ((int)HttpStatusCode.NotFound, _) => Failed("signIn.endpointMissing"),
        ((int)HttpStatusCode.ServiceUnavailable, _) => Failed("signIn.unavailable"),
        (_, { Length: > 0 }) => ExchangeOutcome.Failed(LauncherLocalization.Format("signIn.rejected", ("error", error), ("status", status))),
        _ => ExchangeOutcome.Failed(LauncherLocalization.Format("signIn.httpError", ("status", status))),
    };

    private static string? Normalize(string? code) => code?.Trim().ToUpperInvariant();

    /// <summary>A string property of a JSON object body; null for anything else.</summary>
    private static string? ReadString(string body, string name)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static void Write(string directory, SavedSession session)
    {
        Directory.CreateDirectory(directory);
        SettingsFileTransaction.WriteAtomic(Path.Combine(directory, ClientStateFiles.TalnodorSession), JsonSerializer.Serialize(session, Json));
    }

    private static ExchangeOutcome Failed(string key) => ExchangeOutcome.Failed(LauncherLocalization.Get(key));
}
