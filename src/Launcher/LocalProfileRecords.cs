/*
 * Plain records: a request id with its fingerprint, and a timestamped save checkpoint.
 */
namespace BrileTec.Launcher;

internal sealed record LocalProfileReceipt(Guid RequestId, string Fingerprint);
internal sealed record LocalProfileCheckpoint(Guid Id, string CandidateId, string SaveGeneration, DateTimeOffset CreatedUtc);
