/*
 * Fixes the DSL spelling of each of the six FieldType members and maps them onto the expression
 * language's value types. One token table serves JSON reading, JSON writing and the ToToken
 * extension, which goes through a single shared converter instance.
 */
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Execution.Expressions;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>
/// JSON converter that maps <see cref="FieldType"/> values to their DSL tokens.
/// </summary>
public sealed class FieldTypeJsonConverter : DslEnumJsonConverter<FieldType>
{
    public static readonly FieldTypeJsonConverter Instance = new();

    public FieldTypeJsonConverter()
        : base(new Dictionary<FieldType, string>
        {
            [FieldType.String] = "string",
            [FieldType.Number] = "number",
            [FieldType.Bool] = "bool",
            [FieldType.Date] = "date",
            [FieldType.Array] = "array",
            [FieldType.Object] = "object"
        })
    {
    }
}


/// <summary>
/// Extensions methods for <see cref="FieldType"/>.
/// </summary>
public static class FieldTypeExtensions
{
    /// <summary>
    /// Any value outside the six named members, such as an integer cast to FieldType, throws
    /// instead of mapping to a default.
    /// </summary>
    public static RuleValueType ToRuleValueType(this FieldType type) =>
        type switch
        {
            FieldType.String => RuleValueType.String,
            FieldType.Number => RuleValueType.Number,
            FieldType.Bool => RuleValueType.Bool,
            FieldType.Date => RuleValueType.Date,
            FieldType.Array => RuleValueType.Array,
            FieldType.Object => RuleValueType.Object,
            _ => throw new ArgumentOutOfRangeException(nameof(type))
        };

    public static string ToToken(this FieldType type) =>
        FieldTypeJsonConverter.Instance.ToToken(type);
}
