using System.Text.Json;
using System.Text.Json.Serialization;

namespace Verdict.RuleEngine.Dsl;

/// <summary>
/// Base of the DSL enum converters. Each subclass supplies a token table, so the JSON spelling is fixed
/// by that table and renaming an enum member cannot change the wire format.
/// </summary>
public abstract class DslEnumJsonConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum
{
    private readonly Dictionary<TEnum, string> _tokens;
    private readonly Dictionary<string, TEnum> _values;

    /// <summary>
    /// The table is copied, so later changes to the caller's dictionary have no effect. Two members
    /// sharing a token throw here, because a read could not tell them apart.
    /// </summary>
    protected DslEnumJsonConverter(IReadOnlyDictionary<TEnum, string> tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        _tokens = new Dictionary<TEnum, string>(tokens);
        _values = new Dictionary<string, TEnum>(StringComparer.Ordinal);
        foreach (var (value, token) in tokens)
            _values.Add(token, value);
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException for a member missing from the table rather than inventing
    /// a spelling for it.
    /// </summary>
    public string ToToken(TEnum value) => _tokens.TryGetValue(value, out var token)
        ? token
        : throw new ArgumentOutOfRangeException(nameof(value), value, $"{typeof(TEnum).Name} value '{value}' has no DSL token.");

    /// <summary>
    /// Tokens match ordinally, so "Pass" does not read as "pass"; a non-string or unknown token is a
    /// JsonException like any other malformed input.
    /// </summary>
    public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException($"Expected a string token for {typeof(TEnum).Name}.");
        var token = reader.GetString()!;
        return _values.TryGetValue(token, out var value)
            ? value
            : throw new JsonException($"Unknown {typeof(TEnum).Name} token '{token}'.");
    }

    public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options) =>
        writer.WriteStringValue(ToToken(value));
}
