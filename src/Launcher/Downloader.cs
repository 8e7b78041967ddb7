using System.Buffers;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace BrileTec.Launcher;

internal static class Downloader
{
    /// <summary>
    /// Supply an existing <paramref name="client"/> with its own default headers to keep it
    /// (and its connection pool) alive across calls; otherwise a short-lived client is created
    /// with <see cref="HttpClient.Timeout"/> disabled, because the shared 100s default would
    /// otherwise truncate legitimately slow transfers. Progress via <see cref="IProgress{T}"/>
    /// receives a 0..1 fraction.
    /// </summary>
    public static async Task DownloadAsync(
        string url, string destPath, IProgress<double>? progress = null, bool noCache = false, HttpClient? client = null)
    {
        // Creates the parent directory so File.Create cannot fail on a fresh install path.
        var dir = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        if (client is not null)
        {
            await DownloadWithAsync(client, url, destPath, progress, noCache).ConfigureAwait(false);
            return;
        }

        using var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("WellaTec");
        await DownloadWithAsync(http, url, destPath, progress, noCache).ConfigureAwait(false);
    }

    private static async Task DownloadWithAsync(
        HttpClient http, string url, string destPath, IProgress<double>? progress, bool noCache)
    {
        // A unique timestamp query parameter defeats intermediary caches that ignore
        // Cache-Control, e.g. "a.zip" becomes "a.zip?contentRefresh=1700000000000".
        var requestUrl = noCache
            ? url + (url.Contains('?') ? "&" : "?") + "contentRefresh=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            : url;

        using var request = new HttpRequestMessage(HttpMethod.Get, requestUrl);
        if (noCache)
        {
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            request.Headers.Pragma.ParseAdd("no-cache");
        }

        // Reading headers first streams the body to disk instead of buffering the whole payload in
        // memory.
        using var resp = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
                                   .ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        // Without a Content-Length, total stays -1 and no progress is reported during the
        // transfer.
        var total = resp.Content.Headers.ContentLength ?? -1;
        await using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
        // File.Create truncates any existing file at the destination path.
        await using var dst = File.Create(destPath);
        var buffer = new byte[81920];
        long read = 0;
        int n;
        while ((n = await src.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n)).ConfigureAwait(false);
            read += n;
            if (total > 0) progress?.Report((double)read / total);
        }
    }

    public static string Sha256Hex(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>Case-insensitive hex compare; true when no expected hash was supplied at all.</summary>
    public static bool VerifySha256(string path, string expectedHex)
    {
        // Unlike VerifyRequiredSha256, an empty expected hash counts as a pass here.
        if (string.IsNullOrWhiteSpace(expectedHex)) return true;
        return string.Equals(Sha256Hex(path), expectedHex.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Case-insensitive hex compare requiring a non-empty expected hash for downloaded payloads.</summary>
    public static bool VerifyRequiredSha256(string path, string expectedHex)
    {
        if (string.IsNullOrWhiteSpace(expectedHex)) return false;
        return string.Equals(Sha256Hex(path), expectedHex.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
