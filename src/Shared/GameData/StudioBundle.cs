/*
 * Packs a gameplay package, a JSON manifest and companion files into one ZIP bundle, and reads
 * such a bundle back with strict checks. Create reads the package's identity from its envelope,
 * writes it and the package's SHA-256 into the manifest, and writes uncompressed entries in a
 * fixed order with a fixed timestamp. It then runs TryRead over the finished bytes. TryRead checks
 * paths, entry links and collisions, and takes every inflated byte from one shared budget. It also
 * checks that the package matches the manifest's hash and identity, and that each companion
 * matches its declared size and hash. AuthoringHash hashes only the authoring fields, with keys
 * and companions sorted.
 */
namespace BrileTec.Shared.GameData;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

/// <summary>A self-contained Studio authoring bundle: gameplay package, manifest and companion files.</summary>
public static partial class StudioBundle
{
    /// <summary>
    /// TryRead looks this entry up case-insensitively, so "Studio-Manifest.json" is also found.
    /// </summary>
    public const string ManifestPath = "studio-manifest.json";
    public const string PackagePath = "package.zip";
    /// <summary>
    /// 256 MiB (268,435,456 bytes) caps the raw bundle, the raw package and the total number of
    /// bytes inflated from one bundle.
    /// </summary>
    public const long MaximumBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Web defaults write camelCase property names and read property names case-insensitively.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
    /// <summary>
    /// 1980-01-01 is the earliest date a ZIP DOS timestamp can hold. Together with uncompressed
    /// entries and ordinal ordering, it makes the same inputs produce the same bundle bytes.
    /// </summary>
    static readonly DateTimeOffset Timestamp = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>Authoring identity excludes the package identity, baseline and package hash.</summary>
    public static string AuthoringHash(StudioBundleContents contents) =>
        Hash(JsonSerializer.SerializeToUtf8Bytes(new
        {
            contents.Manifest.SchemaVersion,
            contents.Manifest.Kind,
            contents.Manifest.Comment,
            Extensions = contents.Manifest.Extensions?.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .ToDictionary(pair => pair.Key, pair => pair.Value),
            Companions = contents.Manifest.Companions.OrderBy(value => value.Path, StringComparer.Ordinal).
                Select(value => new
                {
                    value.Path,
                    value.Lifecycle,
                    value.ContentType,
                    Sha256 = value.Sha256.ToLowerInvariant(),
                    value.ByteSize,
                    Extensions = value.Extensions?.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                        .ToDictionary(pair => pair.Key, pair => pair.Value),
                }),
        }, Json));

    /// <summary>
    /// Every identity field in metadata is overwritten from the package. Each companion key must
    /// also be declared in metadata.Companions under "companions/" with a matching size and hash,
    /// or the final TryRead throws.
    /// </summary>
    public static byte[] Create(
        byte[] package,
        IReadOnlyDictionary<string, byte[]>? companions = null,
        StudioBundleManifest? metadata = null)
    {
        // The package must itself be a ZIP with exactly one envelope.json, or ReadIdentity throws
        // InvalidDataException.
        ArgumentNullException.ThrowIfNull(package);
        var identity = ReadIdentity(package);
        var manifest = (metadata ?? new StudioBundleManifest()) with
        {
            PackageId = identity.PackageId,
            LineageId = identity.LineageId,
            Revision = identity.Revision,
            BaselineContentHash = identity.BaselineContentHash,
            ProtocolVersion = identity.ProtocolVersion,
            ContentSchemaVersion = identity.ContentSchemaVersion,
            ContentHash = identity.ContentHash,
            PackageSha256 = Hash(package),
        };

        using var output = new MemoryStream();
        // leaveOpen keeps output usable after the archive is disposed. Disposal writes the central
        // directory, so ToArray must run after this block.
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
        {
            Write(archive, ManifestPath, JsonSerializer.SerializeToUtf8Bytes(manifest, Json));
            Write(archive, PackagePath, package);
            var entries = companions ?? new Dictionary<string, byte[]>();
            // The entry table follows Ordinal order so repeated Studio exports do not
            // rely on the dictionary's insertion or platform hash order.
            foreach (var entry in entries.OrderBy(p => p.Key, StringComparer.Ordinal))
                Write(archive, entry.Key, entry.Value);
        }
        var bytes = output.ToArray();
        // The result is discarded. Any topology, hash or declaration mismatch surfaces here as
        // InvalidDataException.
        TryRead(bytes); // Prove the exact shipped bytes have a valid topology.
        return bytes;
    }

    /// <summary>
    /// Returns null only when there is no manifest entry; every other defect throws
    /// InvalidDataException.
    /// </summary>
    public static StudioBundleContents? TryRead(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (bytes.Length > MaximumBytes)
            throw new InvalidDataException("Studio bundle exceeds the archive limit.");
        using var stream = new MemoryStream(bytes, writable: false);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
        // The manifest check runs before the entry-count limit, so a large non-bundle archive
        // returns null rather than throwing.
        if (!archive.Entries.Any(e => e.FullName.Equals(ManifestPath, StringComparison.OrdinalIgnoreCase)))
            return null; // A full launcher package is intentionally not a Studio bundle.
        if (archive.Entries.Count > 258)
            throw new InvalidDataException("Studio bundle contains too many entries.");

        // Names are keyed case-insensitively, so "a.bin" and "A.bin" count as a collision and are
        // rejected.
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            ValidatePath(entry.FullName);
            // ZIP external attributes preserve POSIX mode in the upper 16 bits.
            // Reject every symbolic link/reparse-style entry before inflating it.
            if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || !entries.TryAdd(entry.FullName, entry))
                throw new InvalidDataException("Studio bundle contains linked or colliding entries.");
        }

        // Each Read below draws from this budget, so all entries together can never inflate past
        // MaximumBytes.
        long remaining = MaximumBytes;
        // One checked authority for every materialized byte: declared entry
        // lengths are ZIP metadata and an entry may inflate beyond them.
        var manifestBytes = Read(entries[ManifestPath], Math.Min(remaining, 1024 * 1024));
        remaining -= manifestBytes.Length;
        var manifest = JsonSerializer.Deserialize<StudioBundleManifest>(manifestBytes, Json)
            ?? throw new InvalidDataException("Studio bundle manifest is missing.");
        // These schema, kind and companion-list checks run before any package bytes are inflated.
        if (manifest.SchemaVersion != 1 ||
            manifest.Kind != "aldeto-studio" || manifest.Companions is null)
            throw new InvalidDataException("Unsupported Studio bundle format; explicit conversion is required.");
        if (!entries.TryGetValue(PackagePath, out var packageEntry))
            throw new InvalidDataException("Studio bundle has no gameplay package.");
        var packageBytes = Read(packageEntry, remaining);
        remaining -= packageBytes.Length;
        // EqualHash rejects a manifest hash that is not 64 hex digits, and ignores letter case.
        if (!EqualHash(manifest.PackageSha256, Hash(packageBytes)))
            throw new InvalidDataException("Studio gameplay archive hash mismatch.");
        var identity = ReadIdentity(packageBytes);
        // Only ContentHash is compared case-insensitively; Revision and BaselineContentHash must
        // match exactly.
        if (manifest.PackageId != identity.PackageId ||
            manifest.LineageId != identity.LineageId ||
            manifest.Revision != identity.Revision ||
            manifest.BaselineContentHash != identity.BaselineContentHash ||
            manifest.ContentSchemaVersion != identity.ContentSchemaVersion ||
            manifest.ProtocolVersion != identity.ProtocolVersion ||
            !EqualHash(manifest.ContentHash, identity.ContentHash))
            throw new InvalidDataException("Studio bundle identity disagrees with its gameplay package.");

        // Hash every declared companion - including an empty file - before any editor reads them.
        var companions = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in manifest.Companions)
        {
            if (item is null)
                throw new InvalidDataException("Empty Studio companion descriptor.");
            ValidatePath(item.Path);
            // A companion must live under "companions/", use one of four lifecycles, have a
            // content type and a non-negative size, exist as an entry and not repeat an earlier
            // path.
            if (!item.Path.StartsWith("companions/", StringComparison.Ordinal) ||
                item.Lifecycle is not ("authoring-source" or "review-evidence" or "animation-package" or "package-emblem") ||
                string.IsNullOrWhiteSpace(item.ContentType) || item.ByteSize < 0 ||
                !entries.TryGetValue(item.Path, out var entry) || companions.ContainsKey(item.Path))
                throw new InvalidDataException("Studio companion descriptor is invalid or missing.");
            // Each companion is capped at 64 MiB and by whatever budget remains.
            var data = Read(entry, Math.Min(remaining, 64 * 1024 * 1024));
            remaining -= data.Length;
            if (item.ByteSize != data.Length || !EqualHash(item.Sha256, Hash(data)))
                throw new InvalidDataException("Studio companion content differs from its manifest.");
            companions.Add(item.Path, data);
        }
        // The 2 covers the manifest and the package. Each companion matched its own entry, so any
        // extra entry makes the counts differ.
        if (entries.Count != companions.Count + 2)
            throw new InvalidDataException("Studio bundle contains undeclared files.");
        return new StudioBundleContents(manifest, packageBytes, companions);
    }

    /// <summary>
    /// Extracts identity from the package's envelope.json and returns it as a partial manifest
    /// holding only identity fields.
    /// </summary>
    static StudioBundleManifest ReadIdentity(byte[] package)
    {
        if (package.Length > MaximumBytes)
            throw new InvalidDataException("Studio package exceeds the archive limit.");
        using var input = new MemoryStream(package, writable: false);
        using var archive = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: false);
        var entries = archive.Entries.Where(e => e.FullName.Equals("envelope.json", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (entries.Length != 1)
            throw new InvalidDataException("Studio requires a full gameplay package with one editor envelope.");
        // The envelope may use up to MaximumBytes, separately from TryRead's shared budget.
        using var document = JsonDocument.Parse(Read(entries[0], MaximumBytes));
        try
        {
            var root = document.RootElement;
            var packageElement = root.GetProperty("package");
            var packageId = packageElement.GetProperty("id").GetGuid();
            // When lineageId is absent or not a string, the lineage falls back to the package id.
            var lineageId = packageElement.TryGetProperty("lineageId", out var lineage) && lineage.ValueKind == JsonValueKind.String
                ? lineage.GetGuid() : packageId;
            var contentHash = root.GetProperty("contentHash").GetString() ?? "";
            var revision = packageElement.GetProperty("version").GetString() ?? "";
            // A JSON null parentContentHash yields null, meaning no baseline. A non-string value
            // throws InvalidOperationException, which is caught below.
            var baseline = root.TryGetProperty("parentContentHash", out var parent) ? parent.GetString() : null;
            var protocolVersion = root.GetProperty("protocolVersion").GetInt32();
            var contentSchemaVersion = root.GetProperty("schemaVersion").GetInt32();
            // envelopeVersion must be exactly 2. Both ids must be non-empty GUIDs.
            if (packageId == Guid.Empty || lineageId == Guid.Empty || !IsHash(contentHash) ||
                root.GetProperty("envelopeVersion").GetInt32() != 2)
                throw new InvalidDataException("Invalid Studio package identity.");
            if (string.IsNullOrWhiteSpace(revision) || revision.Length > 120 ||
                baseline is not null && !IsHash(baseline) || protocolVersion < 1 || contentSchemaVersion < 1)
                throw new InvalidDataException("Studio revision or compatibility identity is invalid.");
            return new StudioBundleManifest
            {
                PackageId = packageId,
                LineageId = lineageId,
                Revision = revision,
                ContentHash = contentHash,
                BaselineContentHash = baseline,
                ProtocolVersion = protocolVersion,
                ContentSchemaVersion = contentSchemaVersion,
            };
        }
        catch (Exception exception) when (exception is KeyNotFoundException or InvalidOperationException or FormatException)
        {
            // Missing properties (KeyNotFoundException), wrong value kinds
            // (InvalidOperationException) and bad GUIDs (FormatException) all become one
            // InvalidDataException. Validation errors thrown above pass through unchanged.
            throw new InvalidDataException("Studio gameplay envelope is malformed.", exception);
        }
    }

    /// <summary>
    /// Accepts relative forward-slash paths of at most 240 characters. No segment may be blank, "."
    /// or "..", end in a dot or space, hold control or reserved characters, or be a device name.
    /// </summary>
    public static void ValidatePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 240 || path.Contains('\\') || path.StartsWith('/') ||
            path.Split('/').Any(p => string.IsNullOrWhiteSpace(p) || p is "." or ".." ||
                p.EndsWith('.') || p.EndsWith(' ') || p.Any(c => c < ' ' || "<>:\"|?*".Contains(c)) || IsDeviceName(p)))
            throw new InvalidDataException("Studio bundle path is unsafe.");
    }

    /// <summary>
    /// Only the text before the first dot counts. "com1.txt" gives "COM1" and is rejected, while
    /// "COM0" and "CONSOLE" pass.
    /// </summary>
    static bool IsDeviceName(string part)
    {
        var stem = part.Split('.')[0].ToUpperInvariant();
        return stem is "CON" or "PRN" or "AUX" or "NUL" ||
            (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) ||
                stem.StartsWith("LPT", StringComparison.Ordinal)) && stem[3] is >= '1' and <= '9');
    }

    /// <summary>Read no more than <paramref name="limit"/> uncompressed bytes. ZIP central-directory lengths are not trustworthy.</summary>
    static byte[] Read(ZipArchiveEntry entry, long limit)
    {
        // This rejects early on the declared length, but that length comes from metadata, so the
        // loop below enforces the limit again.
        if (entry.Length < 0 || entry.Length > limit)
            throw new InvalidDataException("Studio entry exceeds its size limit.");
        using var source = entry.Open();
        using var target = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The check runs before each write, so the buffer never holds more than limit bytes.
            if (target.Length + read > limit)
                throw new InvalidDataException("Studio entry inflates beyond its size limit.");
            target.Write(buffer, 0, read);
        }
        return target.ToArray();
    }

    static void Write(ZipArchive archive, string name, byte[] data)
    {
        ValidatePath(name);
        // Stored entries keep the output byte-for-byte reproducible.
        var entry = archive.CreateEntry(name, CompressionLevel.NoCompression);
        entry.LastWriteTime = Timestamp;
        using var stream = entry.Open();
        stream.Write(data);
    }

    /// <summary>
    /// The second argument always comes from Hash and is lowercase, so only the first needs the
    /// format check.
    /// </summary>
    static bool EqualHash(string? first, string second) =>
        IsHash(first) && string.Equals(first, second, StringComparison.OrdinalIgnoreCase);

    static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>A SHA-256 hex digest: 64 hex digits of either case.</summary>
    static bool IsHash(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
}
