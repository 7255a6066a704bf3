using System.Text.Json;
using System.Text.Json.Serialization;
using Verdict.RuleEngine.Connectors;
using Verdict.RuleEngine.Execution.Expressions;
using Verdict.RuleEngine.Abstractions;

namespace Verdict.RuleEngine.Dsl;

public enum ExpressionKind { Field, Literal, Variable, Accumulator, Function, Operation }

/// <summary>
/// The trailing comma is allowed in C# enums; appending members keeps existing numeric values.
/// </summary>
public enum ExpressionOperator
{
    Eq, Ne, Gt, Ge, Lt, Le, In, NotIn,
    Contains, StartsWith, EndsWith, Regex, Between,
    IsNull, IsNotNull, And, Or, Not, Add, Sub, Mul, Div,
}
