/*
 * Defines the JSON shapes of the client, repair and launcher manifests, and fetches any of them
 * over HTTP. The three public fetchers differ only in result type and default timeout: 3, 5 and 10
 * seconds. They share one helper that swallows every failure and returns null. With noCache the
 * helper also defeats caching, both with a changing query value and with request headers.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace BrileTec.Launcher;

internal sealed class LauncherManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("releaseId")]
    public string? ReleaseId { get; set; }
    [JsonPropertyName("artifactId")]
    public string? ArtifactId { get; set; }
    [JsonPropertyName("channel")]
    public string? Channel { get; set; }
    [JsonPropertyName("contentHash")]
    public string? ContentHash { get; set; }
    [JsonPropertyName("hashContractVersion")]
    public int? HashContractVersion { get; set; }
    [JsonPropertyName("mandatory")]
    public bool? Mandatory { get; set; }
    [JsonPropertyName("minLauncherVersion")]
    public string? MinLauncherVersion { get; set; }
    [JsonPropertyName("releaseTag")]
    public string? ReleaseTag { get; set; }
    [JsonPropertyName("assetUrl")]
    public string? AssetUrl { get; set; }
    [JsonPropertyName("repairManifestUrl")]
    public string? RepairManifestUrl { get; set; }
    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }
    [JsonPropertyName("sizeBytes")]
    public long? SizeBytes { get; set; }
    [JsonPropertyName("minClientBuild")]
    public string? MinClientBuild { get; set; }
    [JsonPropertyName("releasedAt")]
    public string? ReleasedAt { get; set; }
    /// <summary>
    /// Nested descriptor whose shape is defined by its own type.
    /// </summary>
    [JsonPropertyName("studio")]
    public Talnodor.AldetoEditor.Studio.StudioReleaseDescriptor? Studio { get; set; }
}

/// <summary>
/// Version is matched against the installed version by Repair.ManifestAppliesToVersion. Sha256 is
/// the archive hash that ManagedContentRepair requires before it replaces managed content.
/// </summary>
internal sealed class RepairManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";
    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }
    [JsonPropertyName("files")]
    public List<RepairFile> Files { get; set; } = new();
    [JsonPropertyName("excludedPaths")]
    public List<string> ExcludedPaths { get; set; } = new();
}

internal sealed class RepairFile
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";
    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// Repair.FindCorruptedFiles skips the size check when this is 0 and skips the hash check when
    /// Sha256 is blank. ManagedContentRepair checks both without exception.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }
}

internal sealed class LauncherSelfManifest
{
    [JsonPropertyName("launcherVersion")]
    public string LauncherVersion { get; set; } = "";
    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }
    [JsonPropertyName("sizeBytes")]
    public long? SizeBytes { get; set; }
    [JsonPropertyName("assetUrl")]
    public string? AssetUrl { get; set; }
    [JsonPropertyName("exeUrl")]
    public string? ExeUrl { get; set; }
    [JsonPropertyName("releasedAt")]
    public string? ReleasedAt { get; set; }
    [JsonPropertyName("repo")]
    public string? Repo { get; set; }
}

internal static class ManifestFetch
{
    public static Task<LauncherManifest?> FetchClientManifestAsync(string url, TimeSpan? timeout = null, bool noCache = false, HttpClient? client = null) => FetchJsonAsync<LauncherManifest>(url, timeout ?? TimeSpan.FromSeconds(3), noCache, client);
    /// <summary>
    /// Passes no noCache argument, so launcher manifest requests never add the cache-busting query
    /// value or headers.
    /// </summary>
    public static Task<LauncherSelfManifest?> FetchLauncherManifestAsync(string url, TimeSpan? timeout = null, HttpClient? client = null) => FetchJsonAsync<LauncherSelfManifest>(url, timeout ?? TimeSpan.FromSeconds(5), client: client);
    public static Task<RepairManifest?> FetchRepairManifestAsync(string url, TimeSpan? timeout = null, bool noCache = false, HttpClient? client = null) => FetchJsonAsync<RepairManifest>(url, timeout ?? TimeSpan.FromSeconds(10), noCache, client);

    private static async Task<T?> FetchJsonAsync<T>(string url, TimeSpan timeout, bool noCache = false, HttpClient? client = null) where T : class
    {
        try
        {
            // A supplied client keeps its own timeout and headers; the timeout argument is applied
            // only to the client created below.
            if (client is not null) return await FetchJsonWithAsync<T>(client, url, noCache);
            using var http = new HttpClient { Timeout = timeout };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("WellaTec");
            return await FetchJsonWithAsync<T>(http, url, noCache);
        }
        catch
        {
            // Network errors, timeouts, non-success statuses and invalid JSON all surface to
            // callers as a null result.
            return null;
        }
    }

    private static async Task<T?> FetchJsonWithAsync<T>(HttpClient http, string url, bool noCache) where T : class
    {
        // Appends the current Unix time in milliseconds, choosing "&" or "?" by whether a query
        // already exists, so each request URL differs.
        var requestUrl = noCache
            ? url + (url.Contains('?') ? "&" : "?") + "contentRefresh=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            : url;
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
        if (noCache)
        {
            request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
            request.Headers.Pragma.ParseAdd("no-cache");
        }
        using var response = await http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        var content = await response.Content.ReadAsStringAsync();
        // Property names are matched through the JsonPropertyName attributes; a body of literal
        // null also yields null.
        return System.Text.Json.JsonSerializer.Deserialize<T>(content);
    }
}
