using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Verdict.RuleEngine.Execution;

/// <summary>
/// Immutable decision snapshot. Captures the inputs and contract that were used to evaluate a
/// decision so the same call can be re-run later (admin UI "what-if" replay, CI fixture
/// verification). The Document is the policy with <c>{ "$ref": ... }</c> nodes inlined;
/// references are resolved at <c>Freeze</c> time and the snapshot never
/// reaches back into the artifact registry afterwards.
/// </summary>
public sealed record DecisionSnapshot(
    string RulesetId,
    int Version,
    string NodePrefix,
    string DocumentHash,
    JsonObject Document,
    JsonObject? Contract = null);

/// <summary>
/// One step of the evaluation. The ordered list is the admin UI's left timeline and the source for
/// the why-not panel. Trace steps are immutable and JSON-serializable so they can be
/// stored alongside the decision without conversion.
/// </summary>
public sealed record TraceStep(
    string NodeId,
    string NodeType,
    string? ExpressionText = null,
    string? ResolvedText = null,
    JsonNode? ResolvedValues = null,
    bool? BooleanResult = null,
    ConnectorTraceInfo? Connector = null,
    double ElapsedMs = 0.0);

/// <summary>
/// Detail recorded for a Connector node step. <c>Request</c> and <c>ResponseSummary</c> are
/// JsonObject rather than <c>Dictionary&lt;string, object?&gt;</c> so that secret values
/// substituted by <c>ConnectorInvoker</c> can be masked to a literal <c>"***"</c> in place
/// (see <c>ApiKeySecretResolver.MaskInPlace</c>) without ambiguity over which value was swapped.
/// </summary>
/// <param name="Status">
/// One of <c>"ok"</c>, <c>"error"</c> (terminal or transport failure, <c>Error</c> populated),
/// <c>"skipped"</c> (<c>onError: "skip"</c>, <c>Error</c> populated), or <c>"fallback"</c>
/// (<c>onError: "useFallback"</c>, <c>Error</c> populated and <c>ResponseSummary</c> holds the
/// fallback value). <c>attempts</c> in <see cref="Attempts"/> counts the total
/// connector invocations including retries.
/// </param>
public sealed record ConnectorTraceInfo(
    [property: JsonPropertyOrder(0)] string ConnectorRef,
    [property: JsonPropertyOrder(1)] string Operation,
    [property: JsonPropertyOrder(2)] JsonObject Request,
    [property: JsonPropertyOrder(4)] string Status,
    [property: JsonPropertyOrder(5)] double ElapsedMs,
    [property: JsonPropertyOrder(6)] int Attempts,
    [property: JsonPropertyOrder(3)] JsonNode? ResponseSummary = null,
    [property: JsonPropertyOrder(7)] string? Error = null);
