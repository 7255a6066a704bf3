using System.Text.Json.Nodes;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>Input to a Ruleset execution: selects a version (Latest = live-boundary/Published-only),
/// the validated JSON input, the mode, a correlation id, and the persisted redaction profile.</summary>
public sealed record RulesetExecutionRequest
{
    /// <summary>The Ruleset (workspace) to execute.</summary>
    public required string RulesetId { get; init; }

    /// <summary>Which materialized version to run; <see cref="VersionSelector.Latest"/> is Published-only.</summary>
    public required VersionSelector Version { get; init; }

    /// <summary>The input, already classified by <c>IJsonInputValidator</c>; governed rules read it as Context + pinned schema.</summary>
    public required JsonObject Input { get; init; }

    /// <summary>
    /// Required with no default, so every request names a mode explicitly, and an object
    /// initializer that leaves it out fails to compile. CorrelationId, Redaction and Actor, by
    /// contrast, may stay null.
    /// </summary>
    public required ExecutionMode Mode { get; init; }

    /// <summary>The linkable owner key (the Change's <c>ticket_id</c>) stamped on every exported record; null = orphan.</summary>
    public string? CorrelationId { get; init; }

    /// <summary>The persisted-and-applied-server-side redaction profile; null when not set.</summary>
    public RedactionProfile? Redaction { get; init; }

    /// <summary>The api_key label (preferred) or key id — used by the license Monitor governor; controller knows it.</summary>
    public string? Actor { get; init; }
}
