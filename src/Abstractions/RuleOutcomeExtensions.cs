using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>
/// Converts the parser-layer <see cref="OutcomeKind"/> (which includes a terminus marker) to the
/// engine-layer <see cref="RuleOutcome"/> (which does not).
/// </summary>
public static class RuleOutcomeExtensions
{
    /// <summary>Maps an <see cref="OutcomeKind"/> to its engine-layer <see cref="RuleOutcome"/>.</summary>
    public static RuleOutcome ToRuleOutcome(this OutcomeKind kind) => kind switch
    {
        OutcomeKind.Pass => RuleOutcome.Pass,
        OutcomeKind.Fail => RuleOutcome.Fail,
        OutcomeKind.Flag => RuleOutcome.Flag,
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// Returns the uppercase scorecard token for the outcome (e.g. "PASS", "FAIL", "FLAG").
    /// </summary>
    public static string ToToken(this RuleOutcome outcome) => outcome switch
    {
        RuleOutcome.Pass => "PASS",
        RuleOutcome.Fail => "FAIL",
        RuleOutcome.Flag => "FLAG",
        _ => throw new ArgumentOutOfRangeException(nameof(outcome))
    };
}
