using System.Text.Json;
using System.Text.Json.Nodes;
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

/// <summary>
/// A node of the expression tree. The JSON "kind" discriminator is the camelCase ExpressionKind name, so the
/// wire spelling and <see cref="Kind"/> always agree.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(FieldOperand), "field")]
[JsonDerivedType(typeof(LiteralOperand), "literal")]
[JsonDerivedType(typeof(VariableOperand), "variable")]
[JsonDerivedType(typeof(AccumulatorOperand), "accumulator")]
[JsonDerivedType(typeof(FunctionCall), "function")]
[JsonDerivedType(typeof(Operation), "operation")]
public abstract record Expression
{
    /// <summary>Ignored in JSON: the discriminator already carries it, and a "kind" property would clash with it.</summary>
    [JsonIgnore]
    public abstract ExpressionKind Kind { get; }
}

/// <summary>A dotted path into the input, a connector output or a reserved prefix.</summary>
public sealed record FieldOperand(string Path) : Expression
{
    /// <summary>Repeated here because the serializer does not inherit JsonIgnore onto overrides.</summary>
    [JsonIgnore]
    public override ExpressionKind Kind => ExpressionKind.Field;
}

/// <summary>
/// A constant JSON value. The value is always written, even when null, so a null literal reads back
/// (the constructor parameter is required).
/// </summary>
public sealed record LiteralOperand(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] JsonNode? Value) : Expression
{
    /// <summary>Repeated here because the serializer does not inherit JsonIgnore onto overrides.</summary>
    [JsonIgnore]
    public override ExpressionKind Kind => ExpressionKind.Literal;
}

/// <summary>A module-scoped variable by name (no "vars." prefix).</summary>
public sealed record VariableOperand(string Name) : Expression
{
    /// <summary>Repeated here because the serializer does not inherit JsonIgnore onto overrides.</summary>
    [JsonIgnore]
    public override ExpressionKind Kind => ExpressionKind.Variable;
}

/// <summary>A score accumulator by name (no "accumulators." prefix).</summary>
public sealed record AccumulatorOperand(string Name) : Expression
{
    /// <summary>Repeated here because the serializer does not inherit JsonIgnore onto overrides.</summary>
    [JsonIgnore]
    public override ExpressionKind Kind => ExpressionKind.Accumulator;
}

/// <summary>A call to a registered function; the name resolves ordinally in the FunctionRegistry.</summary>
public sealed record FunctionCall(string Name, IReadOnlyList<Expression> Args) : Expression
{
    /// <summary>Repeated here because the serializer does not inherit JsonIgnore onto overrides.</summary>
    [JsonIgnore]
    public override ExpressionKind Kind => ExpressionKind.Function;
}

/// <summary>An operator applied to its operands; "op" is written with the DSL token, not the member name.</summary>
public sealed record Operation(
    [property: JsonConverter(typeof(ExpressionOperatorJsonConverter))] ExpressionOperator Op,
    IReadOnlyList<Expression> Args) : Expression
{
    /// <summary>Repeated here because the serializer does not inherit JsonIgnore onto overrides.</summary>
    [JsonIgnore]
    public override ExpressionKind Kind => ExpressionKind.Operation;
}
