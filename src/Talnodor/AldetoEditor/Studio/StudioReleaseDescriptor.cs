/*
 * One studio build's hashes, download asset with checksum and size, and supported workspace schema
 * range.
 */
namespace Talnodor.AldetoEditor.Studio;

public sealed record StudioReleaseDescriptor(
    string BuildId,
    string UiDigest,
    string CoreHash,
    string SchemaHash,
    string OperationsHash,
    string AssetUrl,
    string Sha256,
    long SizeBytes,
    int MinimumWorkspaceSchema,
    int MaximumWorkspaceSchema);
