using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>A compiled outcome head record ({end, hard, reason_code, ...}). <see cref="Outcome"/> is what scoring/reason_text read from the scorecard.</summary>
public sealed record FiredOutcome(
    string NodeId,
    RuleOutcome Outcome,
    bool Hard,
    string ReasonCode,
    string ReasonText,
    /// <summary>Optional author-declared business severity carried from the DSL. Null is a valid compatibility value.</summary>
    OutcomeSeverity? Severity = null);
