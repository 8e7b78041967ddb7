// Server targets the launcher can point a session at, resolved from the
// servers.json catalog.
namespace BrileTec.Launcher;

using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// One server the launcher can connect to. <see cref="LabelKey"/> ties the display
/// name to the launcher's localization string when present; a raw
/// <see cref="Name"/> stands otherwise.
/// </summary>
[SuppressMessage("Simplification", "IDE0060:Remove unused parameter", Justification = "Positional record properties are the stable catalog model")]
internal sealed record ServerTarget(
    string Id,
    string Name,
    string Host,
    int Port,
    string? LabelKey = null,
    string? DownloadsBaseUrl = null,
    bool StaffOnly = false)
{
    public string Endpoint => $"{Host}:{Port}";

    public string DisplayName => string.IsNullOrWhiteSpace(LabelKey)
        ? Name
        : LauncherLocalization.GetOrDefault(LabelKey, Name);
}

internal static class ServersCatalog
{
    private const int SupportedSchemaVersion = 1;

    /// <summary>Reserved id for SOLO launches.</summary>
    public const string SoloTargetId = "__solo";

    public const string LocalTargetId = "__local";

    /// <summary>Default port of the local development server.</summary>
    public const int DefaultLocalPort = 17777;

    /// <summary>Environment variable name for handing the selected target to the game client.</summary>
    public const string ClientHandoffVariable = "WELLATEC_SERVER_TARGET";

    /// <summary>Build the staff-only local development target for the supplied loopback port.</summary>
    public static ServerTarget LocalTarget(int port)
    {
        // Ports below 1024 are rejected along with out-of-range ones.
        if (port < 1024 || port > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }

        return new ServerTarget(
            LocalTargetId,
            "Local server",
            "127.0.0.1",
            port,
            LabelKey: "gui.server.local");
    }

    public static IReadOnlyList<ServerTarget> WithLocalTarget(IReadOnlyList<ServerTarget> targets, int port)
        => targets.Where(target => target.Id != LocalTargetId).Append(LocalTarget(port)).ToArray();

    public static string LocalStateDirectory(string stateRoot, int port)
    {
        // Validates the port range.
        LocalTarget(port);
        return Path.Combine(
            stateRoot,
            "local-server",
            port.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Apply the switches for a local fixture launch.
    /// </summary>
    public static void ConfigureLocalLaunch(System.Diagnostics.ProcessStartInfo start, ServerTarget target, string stateRoot)
    {
        // The host check keeps fixture credentials from being passed to a non-loopback target that
        // reused the reserved id.
        if (target.Id != LocalTargetId || target.Host != "127.0.0.1")
        {
            throw new ArgumentException("An explicit local development target is required.", nameof(target));
        }
        start.ArgumentList.Add("--auth-token");
        start.ArgumentList.Add("local-fixture-a");
        start.ArgumentList.Add("--state-dir");
        start.ArgumentList.Add(LocalStateDirectory(stateRoot, target.Port));
    }

    public static string SerializeClientHandoff(ServerTarget target)
        => JsonSerializer.Serialize(new { target.Id, target.Name, target.Host, target.Port, target.StaffOnly });

    public static bool DevModeEnabled => Environment.GetEnvironmentVariable("WELLATEC_DEV") == "1";

    private static bool IncludeStaffTargets => DevModeEnabled || LauncherSettings.Load().ShowDevServers;

    /// <summary>
    /// Resolve the catalog: live fetch first, then the on-disk cache (written
    /// by the last successful fetch), then a product-supplied catalog installed
    /// beside the launcher, then the built-in fallback. A degraded source never
    /// fails the launcher; the cached document survives offline sessions.
    /// </summary>
    public static async Task<(IReadOnlyList<ServerTarget> Targets, string DefaultTargetId)> ResolveAsync(
        InstallLayout layout, ResolvedLauncherConfig config, CancellationToken ct = default)
    {
        var cachePath = Path.Combine(layout.CacheDir, "servers.json");

        var fetched = await TryFetchAsync(config.ServersUrl, ct).ConfigureAwait(false);
        if (fetched is not null)
        {
            var liveCatalog = Parse(fetched);
            // An empty parse falls through to the cache and bundled files instead of leaving the
            // user with no servers.
            if (liveCatalog.Targets.Count > 0)
            {
                // Only a catalog this build accepts replaces the previous cache.
                TryWriteCache(cachePath, fetched);
                return liveCatalog;
            }
        }

        foreach (var path in new[]
        {
            cachePath,
            Path.Combine(AppContext.BaseDirectory, "servers.json"),
        })
        {
            try
            {
                if (File.Exists(path))
                {
                    var fileCatalog = Parse(File.ReadAllText(path));
                    if (fileCatalog.Targets.Count > 0)
                    {
                        return fileCatalog;
                    }
                }
            }
            catch
            {
                // Unreadable -> the next source in the chain.
            }
        }

        // The built-in list is never empty, so BuiltIn[0] always exists.
        return (BuiltIn, BuiltIn[0].Id);
    }

    private static IReadOnlyList<ServerTarget> BuiltIn { get; } =
    [
        new ServerTarget("main", "Production", "203.0.113.7", 7777, LabelKey: "gui.server.main")
    ];

    private sealed class Document
    {
        [JsonPropertyName("schemaVersion")]
        public int SchemaVersion { get; set; }

        [JsonPropertyName("defaultTargetId")]
        public string? DefaultTargetId { get; set; }

        [JsonPropertyName("targets")]
        public List<Entry>? Targets { get; set; }
    }

    private sealed class Entry
    {
        [JsonPropertyName("id")]
        public string? Id { get; set; }

        [JsonPropertyName("label")]
        public string? Label { get; set; }

        [JsonPropertyName("labelKey")]
        public string? LabelKey { get; set; }

        [JsonPropertyName("host")]
        public string? Host { get; set; }

        [JsonPropertyName("port")]
        public int Port { get; set; }

        [JsonPropertyName("staffOnly")]
        public bool StaffOnly { get; set; }

        /// <summary>
        /// Optional per-target distribution channel: the target's own manifest base URL.
        /// </summary>
        [JsonPropertyName("downloadsBaseUrl")]
        public string? DownloadsBaseUrl { get; set; }
    }

    /// <summary>
    /// Normalize a channel url for comparison and storage: trimmed, trailing '/'
    /// stripped. Null when the value is blank or not an http(s) url - a nonsense
    /// value in a catalog must disable the channel, not crash resolution.
    /// </summary>
    internal static string? NormalizeChannelUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }
        var normalized = url.Trim().TrimEnd('/');
        if (!normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return normalized;
    }

    /// <summary>
    /// Stable cache/install key for a non-default channel base url: the url's
    /// final path segment lowercased with [a-z0-9-] only, capped at 24
    /// characters, leading and trailing dashes trimmed, with an 'alt' fallback.
    /// The default channel (the launcher's own base url) keys as null.
    /// </summary>
    internal static string? ResolveChannelKey(string? channelBaseUrl, string? launcherBaseUrl)
    {
        var channel = NormalizeChannelUrl(channelBaseUrl);
        if (channel is null)
        {
            return null;
        }
        // The launcher URL is only trimmed, not checked for http(s), so it matches a channel only
        // when the two are textually equal apart from case.
        var launcher = (launcherBaseUrl ?? string.Empty).Trim().TrimEnd('/');
        if (string.Equals(channel, launcher, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var tail = channel[(channel.LastIndexOf('/') + 1)..];
        var sanitized = new string(tail.ToLowerInvariant().Where(c =>
            (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-').ToArray());
        // The 24-character cap comes before the dash trim, so a cut that ends on a dash still
        // yields a key without one.
        if (sanitized.Length > 24)
        {
            sanitized = sanitized[..24];
        }
        sanitized = sanitized.Trim('-');
        return sanitized.Length == 0 ? "alt" : sanitized;
    }

    /// <summary>
    /// Time a TCP connect to the target, in milliseconds. Null when unreachable
    /// or timed out - a badge decoration, never a gate: a host that drops
    /// inbound SYNs must not hide its entry.
    /// </summary>
    public static async Task<int?> MeasureLatencyAsync(
        ServerTarget target, int timeoutMs = 2000, CancellationToken ct = default)
    {
        try
        {
            using var client = new TcpClient();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout and caller cancellation share one token; either ends the connect, and
            // the catch turns it into null.
            timeout.CancelAfter(timeoutMs);
            var started = System.Diagnostics.Stopwatch.StartNew();
            await client.ConnectAsync(target.Host, target.Port, timeout.Token).ConfigureAwait(false);
            started.Stop();
            // The elapsed time is clamped before the cast to int so it cannot overflow.
            return (int)Math.Min(int.MaxValue, started.ElapsedMilliseconds);
        }
        catch
        {
            return null;
        }
    }

    private static async Task<string?> TryFetchAsync(string url, CancellationToken ct)
    {
        try
        {
            // A short 3-second timeout keeps a slow catalog host from delaying startup before the
            // cache is tried.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            return await http.GetStringAsync(url, ct).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    private static void TryWriteCache(string path, string json)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, json);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Parse catalog JSON. Empty on malformed input or a schema version newer
    /// than the supported one (the caller falls through to the next source) - a
    /// client that does not understand the document must not guess.
    /// </summary>
    public static (IReadOnlyList<ServerTarget> Targets, string DefaultTargetId) Parse(
        string json, bool? includeStaffTargets = null)
    {
        // The default reads launcher settings from disk on each call; tests pass an explicit value
        // to avoid that.
        var includeStaff = includeStaffTargets ?? IncludeStaffTargets;
        try
        {
            var document = JsonSerializer.Deserialize<Document>(json);
            if (document?.Targets is null)
            {
                return ([], string.Empty);
            }
            // A missing schemaVersion deserializes as 0 and is accepted; only newer versions are
            // refused.
            if (document.SchemaVersion > SupportedSchemaVersion)
            {
                return ([], string.Empty);
            }

            var targets = new List<ServerTarget>();
            foreach (var entry in document.Targets)
            {
                // Staff-only entries are skipped before validation, so a hidden entry never
                // becomes the default.
                if (entry is null || (entry.StaffOnly && !includeStaff))
                {
                    continue;
                }
                if (string.IsNullOrWhiteSpace(entry.Id)
                    || string.IsNullOrWhiteSpace(entry.Host)
                    || entry.Port <= 0
                    || entry.Port > 65535)
                {
                    continue;
                }
                // A blank label falls back to the id, so every target has a non-empty display
                // name.
                var name = string.IsNullOrWhiteSpace(entry.Label) ? entry.Id : entry.Label;
                var labelKey = string.IsNullOrWhiteSpace(entry.LabelKey) ? null : entry.LabelKey.Trim();
                targets.Add(new ServerTarget(entry.Id.Trim(), name.Trim(), entry.Host.Trim(), entry.Port, labelKey, NormalizeChannelUrl(entry.DownloadsBaseUrl), entry.StaffOnly));
            }
            if (targets.Count == 0)
            {
                return ([], string.Empty);
            }

            var wanted = (document.DefaultTargetId ?? string.Empty).Trim();
            // A default id that names a filtered or invalid entry falls back to the first
            // surviving target. Ids are compared exactly, so a differently-cased default is not
            // matched.
            var defaultId = targets.Any(t => t.Id == wanted) ? wanted : targets[0].Id;
            return (targets, defaultId);
        }
        catch
        {
            return ([], string.Empty);
        }
    }
}
