/*
 * Diagnostic check results and a report whose overall state is derived from its checks.
 */
namespace BrileTec.Shared.Diagnostics;

public sealed record WorkflowDiagnostic(
    string Code,
    string State,
    string Summary,
    string Remediation);

public sealed record WorkflowDiagnosticReport(
    int SchemaVersion,
    string CorrelationId,
    DateTimeOffset CheckedUtc,
    string Scope,
    IReadOnlyList<WorkflowDiagnostic> Checks,
    IReadOnlyDictionary<string, string> Identity)
{
    /// <summary>
    /// Any failure wins; passing needs at least one check, all passed or not-applicable, so an
    /// empty list reports unknown.
    /// </summary>
    public string State =>
        Checks.Any(c => c.State == "failed") ? "failed" :
        Checks.Count != 0 && Checks.All(c => c.State is "passed" or "not-applicable") ? "passed" :
        "unknown";
}
