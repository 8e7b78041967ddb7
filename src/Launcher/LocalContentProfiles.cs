/*
 * Manages a local store of imported Studio content revisions, called candidates and named by a
 * SHA-256 hex id, and of persistent worlds that each point at one candidate and one save
 * generation. Import stages, extracts and validates a bundle before moving it into place.
 * CreateWorld, Upgrade and RestoreCheckpoint change a world only while holding the exclusive lease
 * file, and each records a request receipt so a retried request replays its earlier outcome. Every
 * path is built through Safe, which refuses filesystem links. ResolveLaunch rechecks a world
 * before handing its directories to the game.
 */
using System.Linq;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using BrileTec.Shared.GameData;

namespace BrileTec.Launcher;
internal sealed class LocalContentProfiles
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options write and
    /// read profile.json and identity.json.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly string _root;
    /// <summary>
    /// Called with an extracted content directory and the manifest's expected content hash; false
    /// rejects the candidate.
    /// </summary>
    private readonly Func<string, string, bool> _validate;
    public LocalContentProfiles(string root, Func<string, string, bool> validate)
    {
        _root = Path.GetFullPath(root);
        _validate = validate;
        // The root and every existing ancestor are checked for links before the directory is
        // created.
        RefuseLinks(_root);
        Directory.CreateDirectory(_root);
    }
    /// <summary>
    /// FileShare.None makes the lock exclusive, so a second open of the file fails with an
    /// IOException while this stream is held; each mutating method keeps it open for its whole body
    /// via using.
    /// </summary>
    public FileStream AcquireLease() => new(Safe(".registry.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    /// <summary>
    /// Every world folder name must parse as an "N" Guid, and any other folder makes the whole
    /// listing throw. Load returns null only when profile.json is absent, so those worlds are
    /// dropped, while malformed ones throw.
    /// </summary>
    public IReadOnlyList<LocalContentProfile> List()
    {
        var worlds = Safe("worlds");
        if (!Directory.Exists(worlds)) return [];
        return Directory.EnumerateDirectories(worlds)
            .Select(path => Guid.TryParseExact(Path.GetFileName(path), "N", out var id)
                ? Load(id)
                : throw new InvalidDataException("Invalid local profile directory."))
            .Where(p => p is not null)
            .Cast<LocalContentProfile>().OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    public IReadOnlyList<(string Id, StudioBundleManifest Manifest)> ListCandidates()
    {
        var candidates = Safe("candidates");
        if (!Directory.Exists(candidates)) return [];
        // Candidate re-reads and re-verifies each bundle, so one damaged candidate makes the
        // listing throw.
        return Directory.EnumerateDirectories(candidates).Select(Path.GetFileName).Where(id => SecureRelativePath.IsStoragePathComponent(id!))
            .Select(id => (id!, Candidate(id!)))
            .ToArray();
    }
    public LocalProfileResult Import(string bundlePath)
    {
        using var lease = AcquireLease();
        // The size comes from file metadata, so an oversized file is refused before it is read
        // into memory.
        if (new FileInfo(bundlePath).Length > StudioBundle.MaximumBytes)
            return new("archive_too_large", "Package exceeds the local import limit.");
        var bytes = File.ReadAllBytes(bundlePath);
        var studio = StudioBundle.TryRead(bytes);
        if (studio is null) return new("studio_bundle_required", "Export a Studio bundle from the editor. Package ZIPs and slices retain their editor import workflows.");
        // The id is the lowercase SHA-256 hex of the whole bundle file, so importing identical
        // bytes again lands on the same folder and takes the branch below.
        var id = Convert.ToHexStringLower(SHA256.HashData(bytes));
        var destination = Safe("candidates", id);
        if (Directory.Exists(destination))
            return ValidateCandidate(id)
                ? new("ok", "This revision is already imported.", CandidateId: id)
                : new("candidate_invalid", "Previously imported content no longer validates; it was not activated.");
        // Work happens in a uniquely named staging folder, and Directory.Move publishes it under
        // its id in one rename only after validation and durable writes, so a partial candidate
        // never appears under an id.
        var staging = Safe("candidates", "stage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            var game = Path.Combine(staging, "Phase1"); Directory.CreateDirectory(game);
            ExtractGameplay(studio.Package, game);
            if (!_validate(game, studio.Manifest.ContentHash)) return new("candidate_invalid", "The installed game rejected this content revision; the active world was preserved.");
            WriteDurable(Path.Combine(staging, "bundle.zip"), bytes);
            WriteDurable(Path.Combine(staging, "identity.json"), JsonSerializer.SerializeToUtf8Bytes(studio.Manifest, Json));
            // After a successful move the staging path no longer exists, so the finally block
            // deletes nothing.
            Directory.Move(staging, destination);
            return new("ok", "Package imported and validated. Create a world or review an upgrade to use it.", CandidateId: id);
        }
        finally { if (Directory.Exists(staging)) DeleteOwned(staging); }
    }
    public LocalProfileResult CreateWorld(string candidateId, string name, Guid requestId)
    {
        using var lease = AcquireLease();
        ValidateId(candidateId);
        // The name is measured after trimming, so "  a  " is accepted as "a"; the trimmed form is
        // fingerprinted and stored, and Load enforces the same 1–120 bound.
        if (requestId == Guid.Empty || string.IsNullOrWhiteSpace(name) || name.Trim().Length is < 1 or > 120)
            return new("invalid_request", "A request identity and a world name of 1–120 characters are required.");
        var fingerprint = Fingerprint("create", candidateId, name.Trim());
        // The request id doubles as the world id, so a retried create finds its own world here,
        // and Replay returns it when the candidate and trimmed name match.
        if (Load(requestId) is { } existing)
            return Replay(existing, requestId, fingerprint) ?? new("request_collision", "This world identity is already in use.");
        if (!ValidateCandidate(candidateId)) return new("candidate_invalid", "Content validation failed; no world was created.");
        var candidate = Candidate(candidateId);
        var generation = Guid.NewGuid().ToString("N");
        // Each world starts with one empty save generation folder named by a fresh Guid, which
        // SaveGeneration points at.
        Directory.CreateDirectory(Safe("worlds", requestId.ToString("N"), "saves", generation));
        var profile = new LocalContentProfile(1, requestId, name.Trim(), candidateId, candidate.ContentHash, generation,
            "studio-" + requestId.ToString("N"), Guid.NewGuid(), [], [new(requestId, fingerprint)]);
        Save(profile);
        return new("ok", "World created with isolated saves.", profile);
    }
    public LocalProfileResult Upgrade(Guid profileId, string candidateId, Guid expectedRevision, Guid requestId)
    {
        using var lease = AcquireLease();
        ValidateId(candidateId);
        if (Load(profileId) is not { } current) return new("profile_missing", "The selected world does not exist.");
        // The fingerprint binds the target candidate and the reviewed revision, so reusing a
        // request id with either one changed is a collision.
        var fingerprint = Fingerprint("upgrade", candidateId, expectedRevision.ToString("N"));
        // Replay runs before the revision check because a successful upgrade moves the revision
        // on, and a retry of that same request must still report ok rather than a conflict.
        if (Replay(current, requestId, fingerprint) is { } replay) return replay;
        if (requestId == Guid.Empty || current.Revision != expectedRevision) return new("revision_conflict", "The world changed after review. Refresh its identity before upgrading.");
        if (!ValidateCandidate(candidateId)) return new("candidate_invalid", "The game rejected this candidate; the current world was preserved.");
        var next = Candidate(candidateId);
        if (next.LineageId != Candidate(current.CandidateId).LineageId) return new("lineage_conflict", "Merge unrelated modules in the editor before upgrading this world.");
        var source = SaveRoot(current);
        InspectTree(source);
        // Identifier removal only blocks the upgrade when the current generation holds any .json
        // file.
        if (Directory.EnumerateFiles(source, "*.json", SearchOption.AllDirectories).Any() && RemovesIdentifiers(current.CandidateId, candidateId))
            return new("saved_content_incompatible", "This revision removes content identifiers. Saved-world migration is required; existing saves were preserved.");
        // The current generation is the copy source, so the new generation starts as a copy of
        // today's saves while the old folder stays for the checkpoint.
        return Transition(current, candidateId, current.SaveGeneration, fingerprint, requestId, "Content upgraded; the previous world is checkpointed.");
    }
    public LocalProfileResult RestoreCheckpoint(Guid profileId, Guid checkpointId, Guid expectedRevision, Guid requestId)
    {
        using var lease = AcquireLease();
        if (Load(profileId) is not { } profile) return new("profile_missing", "The selected world does not exist.");
        var fingerprint = Fingerprint("restore", checkpointId.ToString("N"), expectedRevision.ToString("N"));
        if (Replay(profile, requestId, fingerprint) is { } replay) return replay;
        if (requestId == Guid.Empty || profile.Revision != expectedRevision) return new("revision_conflict", "The world changed after review. Refresh before restoring.");
        // Load rejects duplicate checkpoint ids, so at most one matches.
        var checkpoint = profile.Checkpoints.SingleOrDefault(c => c.Id == checkpointId);
        if (checkpoint is null) return new("checkpoint_missing", "The selected checkpoint does not exist.");
        if (!ValidateCandidate(checkpoint.CandidateId)) return new("candidate_invalid", "Checkpoint content failed verification; current saves were preserved.");
        // Transition appends a checkpoint of the present state, so a restore can itself be
        // restored from.
        return Transition(profile, checkpoint.CandidateId, checkpoint.SaveGeneration, fingerprint, requestId, "Checkpoint restored; the previous world remains recoverable.");
    }
    /// <summary>
    /// Takes no lease and changes nothing; it throws instead of returning a result, so a launch
    /// never falls back to another world.
    /// </summary>
    public LocalLaunchDescriptor ResolveLaunch(Guid id, Guid expectedRevision)
    {
        var profile = Load(id) ?? throw new InvalidDataException("The explicitly selected local world is missing.");
        // Checks, in order, the reviewed revision, the stored hash against the candidate
        // manifest's ContentHash, and the external validator over the extracted files.
        if (profile.Revision != expectedRevision || profile.ContentHash != Candidate(profile.CandidateId).ContentHash || !ValidateCandidate(profile.CandidateId))
            throw new InvalidDataException("The selected local world changed or failed content validation.");
        InspectTree(SaveRoot(profile));
        // The content directory is the candidate's shared Phase1 folder; persistence goes to this
        // world's current generation.
        return new(profile.Id, profile.ContentHash, Safe("candidates", profile.CandidateId, "Phase1"), SaveRoot(profile), profile.CharacterKey);
    }
    private LocalProfileResult Transition(LocalContentProfile current, string candidate, string sourceGeneration, string fingerprint, Guid requestId, string message)
    {
        var next = Guid.NewGuid().ToString("N");
        var target = Safe("worlds", current.Id.ToString("N"), "saves", next);
        // Files are copied before the profile is saved, so if copying throws, profile.json still
        // names the previous candidate and generation.
        CopyTree(Safe("worlds", current.Id.ToString("N"), "saves", sourceGeneration), target);
        // The checkpoint records the state being left: the old candidate and old generation, whose
        // folder is not touched.
        var checkpoint = new LocalProfileCheckpoint(Guid.NewGuid(), current.CandidateId, current.SaveGeneration, DateTimeOffset.UtcNow);
        var profile = current with
        {
            CandidateId = candidate, ContentHash = Candidate(candidate).ContentHash, SaveGeneration = next,
            Revision = Guid.NewGuid(), Checkpoints = [.. current.Checkpoints, checkpoint],
            Receipts = [.. current.Receipts, new(requestId, fingerprint)]
        };
        Save(profile);
        return new("ok", message, profile);
    }
    private static LocalProfileResult? Replay(LocalContentProfile profile, Guid requestId, string fingerprint)
    {
        // Load rejects duplicate request ids, so at most one receipt matches.
        var receipt = profile.Receipts.SingleOrDefault(r => r.RequestId == requestId);
        if (receipt is null) return null;
        return receipt.Fingerprint == fingerprint
            ? new("ok", "This operation already completed; the current world was preserved.", profile)
            : new("request_collision", "The request identity was already used for different inputs.");
    }
    private LocalContentProfile? Load(Guid id)
    {
        var path = Safe("worlds", id.ToString("N"), "profile.json");
        if (!File.Exists(path)) return null;
        var profile = JsonSerializer.Deserialize<LocalContentProfile>(File.ReadAllBytes(path), Json);
        // The profile must agree with its folder: Id equals the folder Guid and CharacterKey
        // equals "studio-" plus that Guid, so a profile.json copied into another world folder is
        // refused.
        if (profile is null || profile.SchemaVersion != 1 || id == Guid.Empty || profile.Id != id || profile.Revision == Guid.Empty ||
            profile.Checkpoints is null || profile.Receipts is null || string.IsNullOrWhiteSpace(profile.Name) || profile.Name.Length > 120 ||
            profile.CharacterKey != "studio-" + id.ToString("N") || !Guid.TryParseExact(profile.SaveGeneration, "N", out _))
            throw new InvalidDataException("Local profile is malformed; no fallback world was selected.");
        ValidateId(profile.CandidateId); ValidateId(profile.ContentHash);
        // Receipt fingerprints must have 64 characters, the length Fingerprint produces, and
        // checkpoint and receipt ids must be unique, which Replay and RestoreCheckpoint rely on.
        if (profile.Checkpoints.Any(c => c is null || c.Id == Guid.Empty || !Guid.TryParseExact(c.SaveGeneration, "N", out _)) ||
            profile.Receipts.Any(r => r is null || r.RequestId == Guid.Empty || r.Fingerprint is not { Length: 64 }) ||
            profile.Checkpoints.Select(c => c.Id).Distinct().Count() != profile.Checkpoints.Length ||
            profile.Receipts.Select(r => r.RequestId).Distinct().Count() != profile.Receipts.Length)
            throw new InvalidDataException("Local profile recovery metadata is malformed; the world was not changed.");
        // Checkpoint candidate ids are checked here because RestoreCheckpoint later uses them to
        // build paths.
        foreach (var checkpoint in profile.Checkpoints) ValidateId(checkpoint.CandidateId);
        return profile;
    }
    /// <summary>
    /// Re-reads the stored bundle on every call and accepts it if the whole-file SHA-256 equals the
    /// id, or if the manifest's PackageSha256 equals the id with no companions and no extensions.
    /// </summary>
    private StudioBundleManifest Candidate(string id)
    {
        ValidateId(id);
        var bundlePath = Safe("candidates", id, "bundle.zip");
        // StudioBundle.MaximumBytes, 256 MiB, is the same limit applied at import.
        if (new FileInfo(bundlePath).Length > StudioBundle.MaximumBytes) throw new InvalidDataException("Stored Studio bundle exceeds its size limit.");
        var bytes = File.ReadAllBytes(bundlePath);
        var manifest = StudioBundle.TryRead(bytes)?.Manifest ?? throw new InvalidDataException("Candidate identity is missing.");
        // Case is ignored because ValidateId also accepts upper-case hex.
        bool bundleMatches = string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), id, StringComparison.OrdinalIgnoreCase);
        bool packageMatches = string.Equals(manifest.PackageSha256, id, StringComparison.OrdinalIgnoreCase) && manifest.Companions.Length == 0 && (manifest.Extensions is null || manifest.Extensions.Count == 0);
        if (!bundleMatches && !packageMatches) throw new InvalidDataException("Stored bundle no longer matches its candidate identity.");
        return manifest;
    }
    private bool ValidateCandidate(string id)
    {
        var manifest = Candidate(id);
        // The extracted tree is checked for links before the validator reads it.
        var root = Safe("candidates", id, "Phase1"); InspectTree(root);
        return _validate(root, manifest.ContentHash);
    }
    private string SaveRoot(LocalContentProfile profile) => Safe("worlds", profile.Id.ToString("N"), "saves", profile.SaveGeneration);
    private void Save(LocalContentProfile profile)
    {
        var path = Safe("worlds", profile.Id.ToString("N"), "profile.json");
        // A fresh Guid in the temporary name keeps WriteDurable's CreateNew from hitting a
        // leftover file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        WriteDurable(temporary, JsonSerializer.SerializeToUtf8Bytes(profile, Json));
        // The overwriting move replaces profile.json in one step, after the new bytes are flushed.
        File.Move(temporary, path, true);
    }
    /// <summary>
    /// Returns true when any row id in the previous candidate's tables is missing from the same
    /// table in the next one; for example, old ids 1, 2, 3 against new ids 1, 3 gives true, and
    /// against new ids 1, 2, 3, 4 gives false.
    /// </summary>
    private bool RemovesIdentifiers(string previous, string next)
    {
        var oldRoot = Safe("candidates", previous, "Phase1"); var newRoot = Safe("candidates", next, "Phase1");
        // Only tables listed by the previous candidate are compared; tables that the next
        // candidate adds cannot remove anything.
        using var manifest = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(oldRoot, "content-manifest.json")));
        foreach (var table in manifest.RootElement.GetProperty("tables").EnumerateArray())
        {
            var name = table.GetProperty("fileName").GetString()!; var field = table.GetProperty("idField").GetString()!;
            StudioBundle.ValidatePath(name); using var rows = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(oldRoot, name)));
            if (rows.RootElement.ValueKind != JsonValueKind.Array) continue;
            // A table file missing from the new candidate counts as removing all of its ids.
            if (!File.Exists(Path.Combine(newRoot, name))) return true;
            using var updated = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(newRoot, name)));
            // Ids are compared by raw JSON text, so 7 and "7" are different identifiers.
            var ids = updated.RootElement.EnumerateArray().Where(r => r.TryGetProperty(field, out _)).Select(r => r.GetProperty(field).GetRawText()).ToHashSet(StringComparer.Ordinal);
            if (rows.RootElement.EnumerateArray().Any(r => r.TryGetProperty(field, out var id) && !ids.Contains(id.GetRawText()))) return true;
        }
        return false;
    }
    private static void ExtractGameplay(byte[] package, string root)
    {
        using var stream = new MemoryStream(package); using var archive = new ZipArchive(stream);
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0; var buffer = new byte[81920];
        foreach (var entry in archive.Entries)
        {
            StudioBundle.ValidatePath(entry.FullName);
            // Names are deduplicated case-insensitively and capped at 8192 entries, and an entry
            // whose Unix mode, in the high 16 bits of ExternalAttributes, has file type 0xA000 (a
            // symbolic link) is refused.
            if (!names.Add(entry.FullName) || names.Count > 8192 || (entry.ExternalAttributes >> 16 & 0xf000) == 0xa000)
                throw new InvalidDataException("Invalid or duplicate gameplay archive entry.");
            if (entry.FullName == "envelope.json") continue;
            var output = Path.Combine(root, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            using var input = entry.Open(); using var file = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            // The count accumulates across all entries, so the cap limits the total inflated size
            // and not each file.
            int read; while ((read = input.Read(buffer)) > 0) { total += read; if (total > StudioBundle.MaximumBytes) throw new InvalidDataException("Gameplay archive inflates beyond the local limit."); file.Write(buffer, 0, read); }
            file.Flush(true);
        }
    }
    /// <summary>
    /// Every path is built here: the parts are joined with '/' and passed to
    /// StudioBundle.ValidatePath, then combined under the root and checked for links along the
    /// whole chain.
    /// </summary>
    private string Safe(params string[] parts)
    {
        StudioBundle.ValidatePath(string.Join('/', parts));
        var path = Path.Combine(_root, Path.Combine(parts));
        RefuseLinks(path);
        return path;
    }
    private static void RefuseLinks(string path)
    {
        // Walks from the full path up to the filesystem root, where GetDirectoryName returns null;
        // only existing components are checked, so a path not yet created passes if its existing
        // ancestors are not links.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current)!)
            if (Path.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Local profiles cannot traverse filesystem links.");
    }
    /// <summary>
    /// Each entry is checked for links before it is read, and files are written with CreateNew, so
    /// the destination must not already hold them.
    /// </summary>
    private static void CopyTree(string source, string destination)
    {
        RefuseLinks(source); RefuseLinks(destination); Directory.CreateDirectory(destination);
        foreach (var node in Directory.EnumerateFileSystemEntries(source))
        {
            RefuseLinks(node);
            var target = Path.Combine(destination, Path.GetFileName(node));
            if (Directory.Exists(node)) CopyTree(node, target); else WriteDurable(target, File.ReadAllBytes(node));
        }
    }
    private static void InspectTree(string root)
    {
        RefuseLinks(root);
        foreach (var node in Directory.EnumerateFileSystemEntries(root)) { RefuseLinks(node); if (Directory.Exists(node)) InspectTree(node); }
    }
    /// <summary>
    /// Checks each entry for links before descending into it or deleting it, then removes the
    /// emptied directory.
    /// </summary>
    private static void DeleteOwned(string path)
    {
        RefuseLinks(path);
        foreach (var node in Directory.EnumerateFileSystemEntries(path)) { RefuseLinks(node); if (Directory.Exists(node)) DeleteOwned(node); else File.Delete(node); }
        Directory.Delete(path);
    }
    private static void WriteDurable(string path, byte[] bytes)
    {
        // CreateNew throws if the file exists; Flush(true) pushes the bytes through to disk.
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        file.Write(bytes); file.Flush(true);
    }
    /// <summary>
    /// Hashes the JSON array of the values, such as ["create", id, name], so value boundaries are
    /// kept: ("ab","c") and ("a","bc") differ. The result is 64 lowercase hex characters.
    /// </summary>
    private static string Fingerprint(params string[] values) => Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(values)));
    /// <summary>
    /// Candidate ids and content hashes are SHA-256 hex digests; anything else is refused before it
    /// can name a folder.
    /// </summary>
    private static void ValidateId(string? id)
    {
        if (id is not { Length: 64 } || !id.All(Uri.IsHexDigit))
            throw new InvalidDataException("Invalid content identity.");
    }
}
