using System.Diagnostics.CodeAnalysis;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Execution.Expressions;

namespace Verdict.RuleEngine.Validation;

/// <summary>
/// A value's static type: a <see cref="RuleValueType"/>, nullability, plus a flag for string-like
/// date values. <c>Unknown</c> (no Type) means the value's type could not be established.
/// </summary>
public readonly record struct StaticType(RuleValueType? Type, bool Nullable, bool DateLike = false, string[]? AllowedValues = null)
{
    public static readonly StaticType Unknown = new(null, Nullable: true);
    public static readonly StaticType NullLiteral = new(RuleValueType.Null, Nullable: true);

    public static StaticType Known(RuleValueType type, bool nullable = false) => new(type, nullable);

    public static StaticType Of(FieldType type, bool nullable, string[]? allowedValues = null)
        => new(type.ToRuleValueType(), nullable, AllowedValues: allowedValues);

    /// <summary>
    /// False for both Unknown and NullLiteral, since the null literal has a type tag but no
    /// concrete type.
    /// </summary>
    public bool IsKnown => Type is not null and not RuleValueType.Null;
    public bool IsNullLiteral => Type == RuleValueType.Null;
    /// <summary>
    /// DateLike matters only for String; Date is always date-like.
    /// </summary>
    public bool IsDateLike => Type == RuleValueType.Date || (Type == RuleValueType.String && DateLike);

    /// <summary>
    /// A nullable String reads "string?", the null literal reads "null" without "?" even though it
    /// is nullable, and Unknown reads "unknown".
    /// </summary>
    public string Describe() => Type is { } t ? t.ToString().ToLowerInvariant() + (Nullable && t != RuleValueType.Null ? "?" : "") : "unknown";
}
