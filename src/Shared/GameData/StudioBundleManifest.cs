/*
 * Records for a studio bundle: a JSON-serialized manifest with identity, version and hash fields
 * plus companion file entries, and a container pairing a manifest with package bytes and companion
 * bytes keyed by string. Unknown JSON properties survive through extension data on both records.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BrileTec.Shared.GameData;

public sealed record StudioBundleManifest
{
    public int SchemaVersion { get; init; } = 1;
    public string Kind { get; init; } = "aldeto-studio";
    public string Comment { get; init; } = "Portable authoring envelope. Gameplay, animation and brand approvals retain their own authorities.";
    public Guid PackageId { get; init; }
    public Guid LineageId { get; init; }
    public string Revision { get; init; } = "";
    public string BaselineContentHash { get; init; } = "";
    public int ContentSchemaVersion { get; init; }
    public int ProtocolVersion { get; init; }
    public string ContentHash { get; init; } = "";
    public string PackageSha256 { get; init; } = "";
    /// <summary>
    /// Starts as an empty array, so code reading a manifest without companions gets no entries
    /// rather than null.
    /// </summary>
    public StudioBundleCompanion[] Companions { get; init; } = Array.Empty<StudioBundleCompanion>();
    /// <summary>
    /// System.Text.Json puts JSON properties that match no member here when reading and writes them
    /// back when serializing, so unknown fields round-trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extensions { get; init; }
}

public sealed record StudioBundleCompanion(
    string Path,
    string Lifecycle,
    string ContentType,
    string Sha256,
    long ByteSize)
{
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extensions { get; init; }
}

public sealed record StudioBundleContents(
    StudioBundleManifest Manifest,
    byte[] Package,
    IReadOnlyDictionary<string, byte[]> Companions);
