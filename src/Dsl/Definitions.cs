using System.Text.Json.Serialization;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;

namespace Verdict.RuleEngine.Dsl;

[JsonConverter(typeof(EvaluationStrategyJsonConverter))]
public enum EvaluationStrategy { EvaluateAll, FirstMatch }

/// <summary>
/// Kept apart from RuleOutcome, with its own JSON converter, although the members match.
/// </summary>
[JsonConverter(typeof(OutcomeKindJsonConverter))]
public enum OutcomeKind { Pass, Fail, Flag }

[JsonConverter(typeof(OutcomeSeverityJsonConverter))] 
public enum OutcomeSeverity { Info, Warning, Critical }

/// <summary>
/// Chooses how a rule's evaluation error is turned into an outcome.
/// </summary>
[JsonConverter(typeof(OnErrorBehaviorJsonConverter))]
public enum OnErrorBehavior { Flag, Fail, PassWithWarning, RetryThenFlag }
