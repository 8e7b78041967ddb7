/*
 * Turns an optional JSON settings file into a fully resolved set of download endpoints. Load finds
 * the file, deserializes its raw properties and calls Resolve, which fills every endpoint left
 * blank from one base URL. Any read or parse failure falls back to an empty config, so all
 * endpoints then derive from the default base. ForChannel on the resolved record later re-points
 * only the client update endpoints at a channel base, keeping the server list and launcher
 * endpoints.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrileTec.Launcher;

internal sealed class LauncherConfig
{
    public const string DefaultBaseUrl = "https://downloads.example/download/aldeto";

    [JsonPropertyName("repo")] public string? Repo { get; set; }
    [JsonPropertyName("manifestUrl")] public string? ManifestUrl { get; set; }
    [JsonPropertyName("manifestMirrorUrl")] public string? ManifestMirrorUrl { get; set; }
    [JsonPropertyName("clientAssetUrl")] public string? ClientAssetUrl { get; set; }
    [JsonPropertyName("repairManifestUrl")] public string? RepairManifestUrl { get; set; }
    [JsonPropertyName("launcherManifestUrl")] public string? LauncherManifestUrl { get; set; }
    [JsonPropertyName("launcherAssetUrl")] public string? LauncherAssetUrl { get; set; }
    [JsonPropertyName("websiteFallbackUrl")] public string? WebsiteFallbackUrl { get; set; }

    [JsonPropertyName("serversUrl")] public string? ServersUrl { get; set; }

    /// One place to decide where the launcher fetches from.
    public ResolvedLauncherConfig Resolve()
    {
        // A repo that does not start with "http" (case-insensitive), including a null or blank
        // one, is ignored and the default base is used instead. Trailing slashes are trimmed so
        // each appended path gets exactly one separator: a repo ending in "/x//" yields a manifest
        // URL ending in "/x/latest-version.json".
        var repo = (Repo ?? string.Empty).Trim();
        // A full URL in `repo` establishes the base; every endpoint not set explicitly derives from it.
        var b = (repo.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? repo : DefaultBaseUrl)
            .TrimEnd('/');
        // The mirror and website fallback derive to the same manifest path as ManifestUrl unless
        // set explicitly.
        return new ResolvedLauncherConfig(
            Repo: b,
            ManifestUrl: Pick(ManifestUrl, b + "/latest-version.json"),
            ManifestMirrorUrl: Pick(ManifestMirrorUrl, b + "/latest-version.json"),
            ClientAssetUrl: Pick(ClientAssetUrl, b + "/client"),
            RepairManifestUrl: Pick(RepairManifestUrl, b + "/repair-manifest.json"),
            LauncherManifestUrl: Pick(LauncherManifestUrl, b + "/launcher-manifest.json"),
            LauncherAssetUrl: Pick(LauncherAssetUrl, b + "/launcher"),
            WebsiteFallbackUrl: Pick(WebsiteFallbackUrl, b + "/latest-version.json"),
            ServersUrl: Pick(ServersUrl, b + "/servers.json"));
    }

    /// <summary>
    /// A whitespace-only explicit value counts as unset. A set value is trimmed but otherwise used
    /// as given, never joined to the base.
    /// </summary>
    private static string Pick(string? explicitValue, string derived)
        => !string.IsNullOrWhiteSpace(explicitValue) ? explicitValue!.Trim() : derived;

    public static ResolvedLauncherConfig Load()
    {
        // A non-blank environment variable overrides the launcher.json beside the launcher binary.
        // A path that does not exist is not an error; it just yields the defaults.
        var path = Environment.GetEnvironmentVariable("WELLATEC_CONFIG");
        if (string.IsNullOrWhiteSpace(path))
            path = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        try
        {
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                var cfg = JsonSerializer.Deserialize<LauncherConfig>(json);
                if (cfg != null) return cfg.Resolve();
            }
        }
        catch { /* fall through to defaults */ }
        // Reached when the file is missing, unreadable or malformed, or when its JSON is the
        // literal null.
        return new LauncherConfig().Resolve();
    }
}

internal sealed record ResolvedLauncherConfig(
    string Repo,
    string ManifestUrl,
    string ManifestMirrorUrl,
    string ClientAssetUrl,
    string RepairManifestUrl,
    string LauncherManifestUrl,
    string LauncherAssetUrl,
    string WebsiteFallbackUrl,
    string ServersUrl)
{
    /// <summary>
    /// Point the client update endpoints at one test channel base: <see cref="ResolvedLauncherConfig.Repo"/>,
    /// <c>ManifestUrl</c>/<c>ManifestMirrorUrl</c>/<c>WebsiteFallbackUrl</c>, <c>ClientAssetUrl</c> and
    /// <c>RepairManifestUrl</c>. A null or unchanged base leaves the config as it is.
    /// <c>ServersUrl</c>, <c>LauncherManifestUrl</c> and <c>LauncherAssetUrl</c> are kept unchanged.
    /// </summary>
    public ResolvedLauncherConfig ForChannel(string? channelBaseUrl)
    {
        // A null normalized base, or one equal to the current Repo ignoring trailing slashes and
        // case, returns this same instance.
        var norm = ServersCatalog.NormalizeChannelUrl(channelBaseUrl);
        if (norm == null || string.Equals(norm, Repo.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            return this;
        // The with expression copies the record and replaces only the listed endpoints. Any
        // explicit overrides from the file for these endpoints are discarded in favour of the
        // channel base.
        return this with
        {
            Repo = norm,
            ManifestUrl = norm + "/latest-version.json",
            ManifestMirrorUrl = norm + "/latest-version.json",
            ClientAssetUrl = norm + "/client",
            RepairManifestUrl = norm + "/repair-manifest.json",
            WebsiteFallbackUrl = norm + "/latest-version.json"
        };
    }
}
