using BrileTec.Shared.Distribution;

namespace BrileTec.Launcher;

/// <summary>
/// The governed client payload acquisition flow: reuse a cached zip that verifies against the expected
/// sha256, otherwise download a fresh one - signalling such a download beforehand so any partially
/// downloaded extraction can be redone - and verify it. Pure transport orchestration, independent of
/// UI, icon, and install concerns; the caller branches on <see cref="ClientZipResult.Outcome"/>.
/// </summary>
internal static class ClientZipCache
{
    /// <summary>
    /// Ensures a sha256-verified client zip at <paramref name="zipPath"/>: reuses a cached one that
    /// verifies against <paramref name="expectedSha256"/>, otherwise downloads into
    /// <paramref name="zipPath"/> and verifies. <paramref name="progress"/> is reported only ahead of an
    /// actual download. When a download is about to start - a fresh fetch or a replacement for an
    /// unverified cached zip - <paramref name="beforeDownload"/> runs first with whether cached bytes were
    /// replaced, so the caller can arrange its own governed download policy. The caller-supplied
    /// <paramref name="client"/> (if any) is not disposed.
    /// </summary>
    public static async Task<ClientZipResult> EnsureVerifiedZipAsync(
        string url,
        string zipPath,
        string expectedSha256,
        IProgress<double>? progress = null,
        bool noCache = false,
        HttpClient? client = null,
        Action<bool>? beforeDownload = null)
    {
        // Set only after a cached zip failed verification; it is passed to beforeDownload and
        // decides between CachedBadRefetched and Downloaded.
        var cachedWasBad = false;
        if (File.Exists(zipPath))
        {
            // A cached zip is trusted only as verified deliverable content: discard it and redownload on a
            // sha256 mismatch, otherwise reuse it without triggering a download or governed wait policy.
            if (Downloader.VerifyRequiredSha256(zipPath, expectedSha256))
                return new ClientZipResult(ClientZipOutcome.Cached, zipPath, null);
            // The unverified cache is deleted before the download, so a failed download never
            // leaves the old bytes behind to be reused.
            TryDelete(zipPath);
            cachedWasBad = true;
        }

        // Runs only when a download will follow, since a verified cached zip has already returned.
        beforeDownload?.Invoke(cachedWasBad);

        try
        {
            await Downloader.DownloadAsync(url, zipPath, progress, noCache, client).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A partial file from an interrupted transfer would otherwise be hashed on the next
            // run; removing it forces a clean download.
            TryDelete(zipPath);
            return new ClientZipResult(ClientZipOutcome.DownloadFailed, null, ex.Message);
        }

        // The freshly downloaded bytes are checked too, and an empty expected hash fails here, so
        // an unhashed payload is never returned.
        if (!Downloader.VerifyRequiredSha256(zipPath, expectedSha256))
        {
            TryDelete(zipPath);
            return new ClientZipResult(ClientZipOutcome.IntegrityFailed, null, null);
        }

        return new ClientZipResult(
            cachedWasBad ? ClientZipOutcome.CachedBadRefetched : ClientZipOutcome.Downloaded, zipPath, null);
    }

    /// <summary>
    /// Best-effort removal: a locked or vanished file must not turn a download or integrity outcome
    /// into an exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // ignore
        }
    }
}
