/*
 * Five client zip outcomes, from cache hit to integrity failure.
 */
namespace BrileTec.Launcher;

internal enum ClientZipOutcome
{
    Cached = 0,
    CachedBadRefetched = 1,
    Downloaded = 2,
    DownloadFailed = 3,
    IntegrityFailed = 4,
}
