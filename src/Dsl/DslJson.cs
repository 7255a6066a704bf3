using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Verdict.RuleEngine.Dsl;

/// <summary>The one set of JSON rules for DSL documents, so every reader and writer agrees on the format.</summary>
public static class DslJson
{
    /// <summary>
    /// Read-only, so no caller can change the format for everyone else. Relaxed escaping keeps
    /// non-ASCII text readable; hashing goes through CanonicalJson instead.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    public static string Serialize(RulesetDocument document) => JsonSerializer.Serialize(document, Options);

    /// <summary>
    /// Every way the text can fail to be a document (bad JSON, a missing required member, an unknown
    /// or missing node type, a null document) surfaces as DslParseException.
    /// </summary>
    public static RulesetDocument Deserialize(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<RulesetDocument>(json, Options)
                   ?? throw new DslParseException("Ruleset document is null.");
        }
        catch (JsonException ex) { throw new DslParseException($"Invalid ruleset document: {ex.Message}", ex); }
        catch (NotSupportedException ex) { throw new DslParseException($"Invalid ruleset document: {ex.Message}", ex); }
    }

    public static JsonNode ToJsonNode(RulesetDocument document) =>
        JsonSerializer.SerializeToNode(document, Options)!;

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            AllowOutOfOrderMetadataProperties = true,
            RespectRequiredConstructorParameters = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}

/// <summary>Thrown when DSL text cannot be read as a document; the inner exception keeps the cause.</summary>
public sealed class DslParseException : Exception
{
    public DslParseException(string message) : base(message) { }

    public DslParseException(string message, Exception innerException) : base(message, innerException) { }
}
