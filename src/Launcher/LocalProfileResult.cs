/*
 * Carries operation outcomes and launch inputs from LocalContentProfiles to its callers.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrileTec.Launcher;

internal sealed record LocalProfileResult(string Code, string Message, LocalContentProfile? Profile = null,
                                          string? CandidateId = null)
{
    /// <summary>
    /// Replays of completed requests also use "ok", so they count as success.
    /// </summary>
    public bool Success => this.Code == "ok";
}

internal sealed record LocalLaunchDescriptor(Guid ProfileId, string ContentHash, string ContentDirectory,
                                             string PersistenceDirectory, string CharacterKey);
