/*
 * Immutable record holding execution trace steps, warnings and optional decision snapshots.
 */
namespace Verdict.RuleEngine.Execution;

public sealed record ExecutionTrace(IReadOnlyList<TraceStep> Steps,IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Not a constructor parameter; it stays null unless an initializer sets it.
    /// </summary>
    public IReadOnlyList<DecisionSnapshot>? DecisionSnapshots { get; init; }

}
