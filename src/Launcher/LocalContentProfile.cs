/*
 * Persisted form of one local world, written to and read from profile.json by
 * LocalContentProfiles.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrileTec.Launcher;

/// <summary>
/// SaveGeneration names the current saves folder; Checkpoints keep earlier candidate and generation
/// pairs, and Receipts keep the request fingerprints used to replay retries.
/// </summary>
internal sealed record LocalContentProfile(int SchemaVersion, Guid Id, string Name, string CandidateId,
                                           string ContentHash, string SaveGeneration, string CharacterKey,
                                           Guid Revision, LocalProfileCheckpoint[] Checkpoints,
                                           LocalProfileReceipt[] Receipts)
{
    public string Comment { get; init; } = "One resolved content revision and an isolated persistent world. Official content and characters are separate.";
}
