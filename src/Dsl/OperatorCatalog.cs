using System.Collections.Frozen;

namespace Verdict.RuleEngine.Dsl;

/// <summary>
/// Arity states how many operands an operator takes; Variadic means any count.
/// </summary>
public enum OperatorArity { Unary, Binary, Ternary, Variadic }

public enum OperatorCategory { Comparison, Membership, Text, Range, NullCheck, Logical, Arithmetic }

/// <summary>
/// The one table of operator tokens, arities and categories, so the evaluator, printer, type checker and
/// JSON converter cannot disagree about an operator.
/// </summary>
public sealed record OperatorInfo(ExpressionOperator Operator, string Token, OperatorArity Arity, OperatorCategory Category)
{
    private static readonly FrozenDictionary<ExpressionOperator, OperatorInfo> Table = new OperatorInfo[]
    {
        new(ExpressionOperator.Eq, "==", OperatorArity.Binary, OperatorCategory.Comparison),
        new(ExpressionOperator.Ne, "!=", OperatorArity.Binary, OperatorCategory.Comparison),
        new(ExpressionOperator.Gt, ">", OperatorArity.Binary, OperatorCategory.Comparison),
        new(ExpressionOperator.Ge, ">=", OperatorArity.Binary, OperatorCategory.Comparison),
        new(ExpressionOperator.Lt, "<", OperatorArity.Binary, OperatorCategory.Comparison),
        new(ExpressionOperator.Le, "<=", OperatorArity.Binary, OperatorCategory.Comparison),
        new(ExpressionOperator.In, "in", OperatorArity.Binary, OperatorCategory.Membership),
        new(ExpressionOperator.NotIn, "not_in", OperatorArity.Binary, OperatorCategory.Membership),
        new(ExpressionOperator.Contains, "contains", OperatorArity.Binary, OperatorCategory.Text),
        new(ExpressionOperator.StartsWith, "starts_with", OperatorArity.Binary, OperatorCategory.Text),
        new(ExpressionOperator.EndsWith, "ends_with", OperatorArity.Binary, OperatorCategory.Text),
        new(ExpressionOperator.Regex, "matches", OperatorArity.Binary, OperatorCategory.Text),
        new(ExpressionOperator.Between, "between", OperatorArity.Ternary, OperatorCategory.Range),
        new(ExpressionOperator.IsNull, "is_null", OperatorArity.Unary, OperatorCategory.NullCheck),
        new(ExpressionOperator.IsNotNull, "is_not_null", OperatorArity.Unary, OperatorCategory.NullCheck),
        new(ExpressionOperator.And, "and", OperatorArity.Variadic, OperatorCategory.Logical),
        new(ExpressionOperator.Or, "or", OperatorArity.Variadic, OperatorCategory.Logical),
        new(ExpressionOperator.Not, "not", OperatorArity.Unary, OperatorCategory.Logical),
        new(ExpressionOperator.Add, "add", OperatorArity.Binary, OperatorCategory.Arithmetic),
        new(ExpressionOperator.Sub, "sub", OperatorArity.Binary, OperatorCategory.Arithmetic),
        new(ExpressionOperator.Mul, "mul", OperatorArity.Binary, OperatorCategory.Arithmetic),
        new(ExpressionOperator.Div, "div", OperatorArity.Binary, OperatorCategory.Arithmetic),
    }.ToFrozenDictionary(static info => info.Operator);

    /// <summary>
    /// Throws for a value outside the enum (e.g. a cast integer) instead of guessing its behaviour.
    /// </summary>
    public static OperatorInfo Get(ExpressionOperator op) => Table.TryGetValue(op, out var info)
        ? info
        : throw new ArgumentOutOfRangeException(nameof(op), op, $"Unknown expression operator '{op}'.");
}

/// <summary>
/// Writes operators with their catalog tokens, so the JSON spelling follows <see cref="OperatorInfo"/>.
/// </summary>
public sealed class ExpressionOperatorJsonConverter : DslEnumJsonConverter<ExpressionOperator>
{
    /// <summary>Built from every enum member, so a new operator fails fast here if the catalog lacks it.</summary>
    public ExpressionOperatorJsonConverter()
        : base(Enum.GetValues<ExpressionOperator>().ToDictionary(static op => op, static op => OperatorInfo.Get(op).Token))
    {
    }
}
