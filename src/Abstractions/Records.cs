using System.Text.Json.Nodes;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Execution;
using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>
/// A persisted ruleset version. The <see cref="Document"/> is frozen the moment
/// the record leaves <see cref="RulesetState.Draft"/>; <see cref="DocumentHash"/>
/// is the integrity proof — recompute it with <see cref="DocumentHasher.ComputeHash"/>
/// to verify the stored document has not been tampered with.
/// </summary>
public sealed record RulesetVersionRecord
{
    public required string RulesetId { get; init; }
    public required int Version { get; init; }
    public required RulesetState State { get; init; }
    public required RulesetDocument Document { get; init; }

    /// <summary>SHA-256 of the canonical form of <see cref="Document"/>.</summary>
    public required string DocumentHash { get; init; }

    public required string ContractId { get; init; }
    public required int ContractVersion { get; init; }
    public string? ChangeNotes { get; init; }
    public required string Author { get; init; }
    public string? ApprovedBy { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required DateTimeOffset UpdatedAt { get; init; }
    public DateTimeOffset? PublishedAt { get; init; }
    public DateTimeOffset? DeprecatedAt { get; init; }

    /// <summary>
    /// Computed on every read from RulesetId and Version, so it can never drift from them.
    /// </summary>
    public RulesetRef Ref => new(RulesetId, Version);
}

/// <summary>Context recorded by the store for a state transition.</summary>
public sealed record TransitionContext(string Actor, string? Notes = null);

/// <summary>A record of running a ruleset against a payload (the test-taxonomy "runs").</summary>
public sealed record RulesetTestRun
{
    /// <summary>
    /// A new Guid is drawn for each newly built instance, but a with-expression copy keeps the
    /// source's Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string RulesetId { get; init; }
    public required int Version { get; init; }
    /// <summary>
    /// Init-only fixes the reference, not the JSON tree: nodes inside Input and Result stay mutable
    /// after construction.
    /// </summary>
    public required JsonObject Input { get; init; }
    public required JsonNode Result { get; init; }
    public required string CreatedBy { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
}

/// <summary>A durable record of one evaluation, for audit.</summary>
public sealed record PersistedTrace
{
    /// <summary>
    /// As with test runs, a with-expression copy keeps this Id rather than drawing a new one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string RulesetId { get; init; }
    public required int Version { get; init; }
    public string? CorrelationId { get; init; }
    public required ExecutionMode Mode { get; init; }
    public required RuleOutcome Outcome { get; init; }
    public required bool HardFail { get; init; }
    /// <summary>
    /// Null when the evaluation recorded no score.
    /// </summary>
    public decimal? Score { get; init; }
    public required ExecutionTrace Trace { get; init; }
    /// <summary>
    /// Fractional milliseconds, e.g. 1.25 for 1250 microseconds.
    /// </summary>
    public required double ElapsedMs { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
}
