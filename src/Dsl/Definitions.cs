/*
 * Declares the DSL enums for evaluation strategy, outcome kind, outcome severity and connector
 * error handling. Each enum is paired with a converter that maps its members to fixed camelCase
 * tokens such as "evaluateAll" or "passWithWarning". Every converter hands its full
 * member-to-token table to the shared DslEnumJsonConverter base, so the JSON spelling is set here
 * and not by a naming policy.
 */
using System.Text.Json.Serialization;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;

namespace Verdict.RuleEngine.Dsl;

/// <summary>
/// The converter is attached to the enum itself, so every property of this type uses the DSL tokens
/// without needing per-property attributes.
/// </summary>
[JsonConverter(typeof(EvaluationStrategyJsonConverter))]
public enum EvaluationStrategy { EvaluateAll, FirstMatch }

[JsonConverter(typeof(OutcomeKindJsonConverter))]
public enum OutcomeKind { Pass, Fail, Flag }

[JsonConverter(typeof(OutcomeSeverityJsonConverter))] 
public enum OutcomeSeverity { Info, Warning, Critical }

[JsonConverter(typeof(OnErrorBehaviorJsonConverter))]
public enum OnErrorBehavior { Flag, Fail, PassWithWarning, RetryThenFlag }

public sealed class EvaluationStrategyJsonConverter : DslEnumJsonConverter<EvaluationStrategy>
{
    /// <summary>
    /// The table needs one entry per member. Changing a token changes the text that existing JSON
    /// documents must contain.
    /// </summary>
    public EvaluationStrategyJsonConverter()
        : base(new Dictionary<EvaluationStrategy, string>
        {
            [EvaluationStrategy.EvaluateAll] = "evaluateAll",
            [EvaluationStrategy.FirstMatch] = "firstMatch",
        })
    {
    }
}

public sealed class OutcomeKindJsonConverter : DslEnumJsonConverter<OutcomeKind>
{
    /// <summary>
    /// Shared instance for callers that need the token outside serialization, such as messages.
    /// </summary>
    public static readonly OutcomeKindJsonConverter Instance = new();

    /// <summary>
    /// Every new instance builds the same table, so Instance only saves rebuilding it for callers
    /// outside serialization.
    /// </summary>
    public OutcomeKindJsonConverter()
        : base(new Dictionary<OutcomeKind, string>
        {
            [OutcomeKind.Pass] = "pass",
            [OutcomeKind.Fail] = "fail",
            [OutcomeKind.Flag] = "flag",
        })
    {
    }
}

public sealed class OutcomeSeverityJsonConverter : DslEnumJsonConverter<OutcomeSeverity>
{
    public OutcomeSeverityJsonConverter()
        : base(new Dictionary<OutcomeSeverity, string>
        {
            [OutcomeSeverity.Info] = "info",
            [OutcomeSeverity.Warning] = "warning",
            [OutcomeSeverity.Critical] = "critical",
        })
    {
    }
}

public sealed class OnErrorBehaviorJsonConverter : DslEnumJsonConverter<OnErrorBehavior>
{
    public OnErrorBehaviorJsonConverter()
        : base(new Dictionary<OnErrorBehavior, string>
        {
            [OnErrorBehavior.Flag] = "flag",
            [OnErrorBehavior.Fail] = "fail",
            [OnErrorBehavior.PassWithWarning] = "passWithWarning",
            [OnErrorBehavior.RetryThenFlag] = "retryThenFlag",
        })
    {
    }
}
