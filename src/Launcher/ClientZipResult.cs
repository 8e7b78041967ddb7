namespace BrileTec.Launcher;

/// <summary>
/// The outcome of <see cref="ClientZipCache.EnsureVerifiedZipAsync"/>: a verified zip path on success,
/// otherwise no path and, for a failed download, the error message.
/// </summary>
internal sealed record ClientZipResult(ClientZipOutcome Outcome, string? ZipPath, string? Error)
{
    /// <summary>
    /// Success depends only on ZipPath, so the Cached, Downloaded and CachedBadRefetched outcomes count
    /// as success and every other outcome as failure.
    /// </summary>
    public bool Success => ZipPath is not null;
}
