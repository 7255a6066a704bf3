using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Verdict.RuleEngine.Dsl;

/// <summary>
/// One deterministic text per JSON value (sorted keys, no whitespace, normalized numbers), so equal
/// content always hashes and compares equal.
/// </summary>
public static class CanonicalJson
{
    /// <summary>
    /// The default encoder escapes every non-ASCII char, so the bytes do not depend on how a reader
    /// decodes text.
    /// </summary>
    private static readonly JsonWriterOptions AsciiOptions = new() { Encoder = JavaScriptEncoder.Default };

    private static readonly JsonWriterOptions RelaxedOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string Serialize(JsonNode? node) => Serialize(node, asciiOnly: true);

    public static string Serialize(JsonNode? node, bool asciiOnly) =>
        Encoding.UTF8.GetString(SerializeToUtf8Bytes(node, asciiOnly));

    public static byte[] SerializeToUtf8Bytes(JsonNode? node, bool asciiOnly)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer, asciiOnly ? AsciiOptions : RelaxedOptions))
        {
            Write(writer, node);
        }
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Drops trailing zeros so 1.5 and 1.50 are one number, and turns -0 into 0.
    /// </summary>
    public static decimal Normalize(decimal value)
    {
        if (value == 0m)
            return 0m;
        // Lowering the scale one digit at a time stops at the first digit that is not zero, so the
        // value itself never changes.
        while (value.Scale > 0)
        {
            var shorter = decimal.Round(value, value.Scale - 1);
            if (shorter != value)
                break;
            value = shorter;
        }
        return value;
    }

    /// <summary>
    /// Invariant culture and no exponent, so the text is the same on every machine.
    /// </summary>
    public static string FormatNumber(decimal value) => Normalize(value).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// False for a non-number and for a number outside decimal's range. The JSON text is parsed when
    /// the value does not already hold a decimal, so 1e2 and a wrapped double both qualify.
    /// </summary>
    public static bool TryGetDecimal(JsonValue value, out decimal result)
    {
        result = 0m;
        if (value.GetValueKind() != JsonValueKind.Number)
            return false;
        if (value.TryGetValue(out result))
            return true;
        return decimal.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }

    private static void Write(Utf8JsonWriter writer, JsonNode? node)
    {
        switch (node)
        {
            case null:
                writer.WriteNullValue();
                break;
            case JsonObject obj:
                writer.WriteStartObject();
                foreach (var (key, value) in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(key);
                    Write(writer, value);
                }
                writer.WriteEndObject();
                break;
            case JsonArray array:
                writer.WriteStartArray();
                foreach (var item in array)
                    Write(writer, item);
                writer.WriteEndArray();
                break;
            case JsonValue value:
                WriteValue(writer, value);
                break;
        }
    }

    private static void WriteValue(Utf8JsonWriter writer, JsonValue value)
    {
        switch (value.GetValueKind())
        {
            case JsonValueKind.Number when TryGetDecimal(value, out var number):
                writer.WriteRawValue(FormatNumber(number), skipInputValidation: true);
                break;
            // A value wrapping an object or array (an element or a plain CLR object) is re-read as
            // nodes so its keys are sorted too.
            case JsonValueKind.Object or JsonValueKind.Array:
                Write(writer, JsonNode.Parse(value.ToJsonString()));
                break;
            // Strings go through the writer, so its encoder sets the escaping; a number too large
            // for decimal keeps its raw JSON text.
            default:
                value.WriteTo(writer);
                break;
        }
    }
}
