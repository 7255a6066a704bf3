using System.Text.Json.Nodes;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>Input to a Ruleset execution (0515 §5): selects a version (None = live-boundary/Published-only, the O2 wall),
/// the validated JSON input, the mode, a correlation id, and the persisted redaction profile.</summary>
public sealed record RulesetExecutionRequest
{
    /// <summary>The Ruleset (workspace) to execute.</summary>
    public required string RulesetId { get; init; }

    /// <summary>Which materialized version to run; <see cref="VersionSelector.None"/> is Published-only (O2).</summary>
    public required VersionSelector Version { get; init; }

    /// <summary>The input, already classified by <c>IJsonInputValidator</c> (0515 §6B); governed rules read it as Context + pinned schema.</summary>
    public required JsonObject Input { get; init; }

    /// <summary>
    /// Required with no default, so every request names a mode explicitly, and an object
    /// initializer that leaves it out fails to compile. CorrelationId, Redaction and Actor, by
    /// contrast, may stay null.
    /// </summary>
    public required ExecutionMode Mode { get; init; }

    /// <summary>The linkable owner key (the Change's <c>ticket_id</c>) stamped on every exported record (0523 §11.4); null = orphan.</summary>
    public string? CorrelationId { get; init; }

    /// <summary>The persisted-and-applied-server-side redaction profile (0515 §6A); null when not set.</summary>
    public RedactionProfile? Redaction { get; init; }

    /// <summary>The api_key label (preferred) or key id — used by the license Monitor governor; controller knows it (0516 §12.3).</summary>
    public string? Actor { get; init; }
}
