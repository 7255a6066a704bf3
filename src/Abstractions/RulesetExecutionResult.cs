using Verdict.RuleEngine.Execution;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>
/// Result of executing a ruleset against a fact document.
/// </summary>
public sealed record RulesetExecutionResult
{
    /// <summary>The ruleset id.</summary>
    public required string RulesetId { get; init; }

    /// <summary>The ruleset version that was executed.</summary>
    public required int Version { get; init; }

    /// <summary>Final outcome of the run.</summary>
    public required RuleOutcome Outcome { get; init; }

    /// <summary>True if the run hard-failed.</summary>
    public required bool HardFail { get; init; }

    /// <summary>All outcomes that fired.</summary>
    public required IReadOnlyList<FiredOutcome> FiredOutcomes { get; init; }

    /// <summary>
    /// Composite score, if one was computed. Null otherwise.
    /// </summary>
    public required decimal? Score { get; init; }

    /// <summary>The trace tree.</summary>
    public required ExecutionTrace Trace { get; init; }

    /// <summary>Wall-clock duration.</summary>
    public required TimeSpan Elapsed { get; init; }

    /// <summary>
    /// Route hints collected during the run. Empty by default.
    /// </summary>
    public IReadOnlyList<string> RouteHints { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Final accumulator state, by key.
    /// </summary>
    public IReadOnlyDictionary<string, decimal> Accumulators { get; init; }
        = new Dictionary<string, decimal>(StringComparer.Ordinal);

    /// <summary>Decision mode this run was made under.</summary>
    public ExecutionMode Mode { get; init; }

    /// <summary>
    /// The host's correlation id, if it had one.
    /// </summary>
    public string? CorrelationId { get; init; }
}
