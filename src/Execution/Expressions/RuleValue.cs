using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Execution.Expressions;

/// <summary>
/// A runtime value of the expression language. Values are immutable records so traces and variables can share
/// them; JSON leaves are converted once at the boundary (<see cref="FromJson"/>, <see cref="ToJson"/>).
/// </summary>
public abstract record RuleValue
{
    /// <summary>
    /// Shape check done before parsing: the framework parsers alone accept extras such as "+0200" offsets or a
    /// dangling "." before the zone, which would make the accepted date forms depend on parser leniency.
    /// </summary>
    private static readonly Regex DateShape = new(
        @"^[0-9]{4}-[0-9]{2}-[0-9]{2}(T[0-9]{2}:[0-9]{2}:[0-9]{2}(\.[0-9]{1,7})?(Z|[+-][0-9]{2}:[0-9]{2})?)?\z",
        RegexOptions.CultureInvariant);

    /// <summary>The runtime type tag used in messages and type checks.</summary>
    public abstract RuleValueType Type { get; }

    /// <summary>True for the null value, which drives the evaluator's three-valued logic.</summary>
    public bool IsNull => Type == RuleValueType.Null;

    /// <summary>A new node on every call, because callers attach the result to their own trees.</summary>
    public abstract JsonNode? ToJson();

    /// <summary>Text for explanations: strings are quoted JSON so they stay distinguishable from numbers.</summary>
    public abstract string ToDisplayString();

    /// <summary>Unquoted text that switch cases and contract allowed values are matched against (ordinal).</summary>
    public abstract string ToSwitchKey();

    /// <summary>Reads the value as a date; only dates and date-like strings succeed.</summary>
    public virtual bool TryGetDate(out DateTimeOffset date)
    {
        date = default;
        return false;
    }

    /// <summary>The shared null value; every <see cref="NullValue"/> is equal, so one instance suffices.</summary>
    public static RuleValue Null { get; } = new NullValue();

    /// <summary>
    /// Always a new instance: redactors return a fresh string when they hide a value, and callers detect
    /// redaction by reference identity.
    /// </summary>
    public static RuleValue FromString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new StringValue(value);
    }

    public static RuleValue FromNumber(decimal value) => new NumberValue(value);

    public static RuleValue FromBool(bool value) => new BoolValue(value);

    public static RuleValue FromDate(DateTimeOffset value) => new DateValue(value);

    /// <summary>
    /// Strings stay strings even when they look like dates; the evaluator coerces them only where a date is
    /// expected. Objects are deep-cloned so later changes to the payload cannot alter a captured value.
    /// </summary>
    public static RuleValue FromJson(JsonNode? node) => node switch
    {
        null => Null,
        JsonObject obj => new ObjectValue(obj.DeepClone().AsObject()),
        JsonArray array => new ArrayValue(array.Select(FromJson).ToArray()),
        JsonValue value => value.GetValueKind() switch
        {
            JsonValueKind.String => new StringValue(value.GetValue<string>()),
            JsonValueKind.Number => CanonicalJson.TryGetDecimal(value, out var number)
                ? new NumberValue(number)
                : throw new EvaluationException($"Number {value.ToJsonString()} is outside the supported decimal range."),
            JsonValueKind.True => new BoolValue(true),
            JsonValueKind.False => new BoolValue(false),
            JsonValueKind.Null => Null,
            var kind => throw new EvaluationException($"Unsupported JSON value kind {kind}."),
        },
        _ => throw new EvaluationException($"Unsupported JSON node {node.GetType().Name}."),
    };

    /// <summary>
    /// Strict on purpose: the type checker and the input contract use it to decide what counts as a date, so
    /// only "yyyy-MM-dd" (midnight UTC) and "yyyy-MM-ddTHH:mm:ss[.fffffff][Z|±hh:mm]" (no zone = UTC) pass.
    /// </summary>
    public static bool TryParseDate(string? text, out DateTimeOffset date)
    {
        date = default;
        if (text is null || !DateShape.IsMatch(text))
        {
            return false;
        }

        if (text.Length == 10)
        {
            if (!DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            {
                return false;
            }

            date = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
            return true;
        }

        return DateTimeOffset.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out date);
    }
}

/// <summary>The absent or JSON-null value.</summary>
public sealed record NullValue : RuleValue
{
    public override RuleValueType Type => RuleValueType.Null;

    public override JsonNode? ToJson() => null;

    public override string ToDisplayString() => "null";

    public override string ToSwitchKey() => "null";
}

/// <summary>A text value; date-like text is read as a date only where one is expected.</summary>
public sealed record StringValue(string Value) : RuleValue
{
    public override RuleValueType Type => RuleValueType.String;

    public override JsonNode? ToJson() => JsonValue.Create(Value);

    /// <summary>Relaxed escaping keeps non-ASCII text readable in explanations.</summary>
    public override string ToDisplayString() => CanonicalJson.Serialize(JsonValue.Create(Value), asciiOnly: false);

    public override string ToSwitchKey() => Value;

    public override bool TryGetDate(out DateTimeOffset date) => TryParseDate(Value, out date);
}

/// <summary>A decimal number, so money-like values compare and add exactly.</summary>
public sealed record NumberValue(decimal Value) : RuleValue
{
    public override RuleValueType Type => RuleValueType.Number;

    /// <summary>Normalized so 1.50 and 1.5 produce the same JSON in traces and hashes.</summary>
    public override JsonNode? ToJson() => JsonValue.Create(CanonicalJson.Normalize(Value));

    public override string ToDisplayString() => CanonicalJson.FormatNumber(Value);

    public override string ToSwitchKey() => CanonicalJson.FormatNumber(Value);
}

public sealed record BoolValue(bool Value) : RuleValue
{
    public override RuleValueType Type => RuleValueType.Bool;

    public override JsonNode? ToJson() => JsonValue.Create(Value);

    public override string ToDisplayString() => Value ? "true" : "false";

    public override string ToSwitchKey() => Value ? "true" : "false";
}

/// <summary>
/// An instant. Its text is "yyyy-MM-dd" for a UTC midnight and an ISO date-time otherwise, so a value read
/// from a date-only string prints the way it was written and the text always parses back with
/// <see cref="RuleValue.TryParseDate"/>.
/// </summary>
public sealed record DateValue(DateTimeOffset Value) : RuleValue
{
    public override RuleValueType Type => RuleValueType.Date;

    public override JsonNode? ToJson() => JsonValue.Create(Format());

    public override string ToDisplayString() => Format();

    public override string ToSwitchKey() => Format();

    public override bool TryGetDate(out DateTimeOffset date)
    {
        date = Value;
        return true;
    }

    private string Format()
    {
        if (Value.Offset != TimeSpan.Zero)
        {
            return Value.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture);
        }

        return Value.TimeOfDay == TimeSpan.Zero
            ? Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : Value.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture);
    }
}

/// <summary>A list of values; equality is by content so membership and equality work on literals.</summary>
public sealed record ArrayValue(IReadOnlyList<RuleValue> Items) : RuleValue
{
    public override RuleValueType Type => RuleValueType.Array;

    public override JsonNode? ToJson() => new JsonArray(Items.Select(static item => item.ToJson()).ToArray());

    public override string ToDisplayString() => CanonicalJson.Serialize(ToJson(), asciiOnly: false);

    /// <summary>ASCII-only canonical text, the same form contract allowed values use for arrays.</summary>
    public override string ToSwitchKey() => CanonicalJson.Serialize(ToJson());

    public bool Equals(ArrayValue? other) =>
        ReferenceEquals(this, other) || (other is not null && Items.SequenceEqual(other.Items));

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in Items)
        {
            hash.Add(item);
        }

        return hash.ToHashCode();
    }
}

/// <summary>A JSON object kept as JSON, since objects are only navigated, compared or passed on.</summary>
public sealed record ObjectValue(JsonObject Value) : RuleValue
{
    public override RuleValueType Type => RuleValueType.Object;

    public override JsonNode? ToJson() => Value.DeepClone();

    public override string ToDisplayString() => CanonicalJson.Serialize(Value, asciiOnly: false);

    /// <summary>ASCII-only canonical text, the same form contract allowed values use for objects.</summary>
    public override string ToSwitchKey() => CanonicalJson.Serialize(Value);

    public bool Equals(ObjectValue? other) =>
        ReferenceEquals(this, other) || (other is not null && JsonNode.DeepEquals(Value, other.Value));

    /// <summary>
    /// Hashes only the key set: DeepEquals ignores property order and compares numbers by value, so hashing
    /// the values' text could give equal objects different hashes.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = Value.Count;
        foreach (var (key, _) in Value)
        {
            hash ^= StringComparer.Ordinal.GetHashCode(key);
        }

        return hash;
    }
}
