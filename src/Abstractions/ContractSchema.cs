using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>A typed view over the inputs a ruleset may reference. Used by the authoring
/// compiler (validate conditions/actions against it) and the engine (build the 'context' variable view).</summary>
public sealed record ContractSchema(
    string Id, int Version, IReadOnlyDictionary<string, ContractField> Fields)
{
    /// <summary>Inherited platform field — present in every ruleset export contract.</summary>
    public const string ReferenceIdPath = "referenceId";

    public const int ReferenceIdMaxLength = 50;

    public static ContractField ReferenceIdField { get; } = new(
        ReferenceIdPath, FieldType.String, Required: false, Enum: null, MaxLength: ReferenceIdMaxLength);

    /// <summary>Build a contract; duplicate paths are rejected.</summary>
    public static ContractSchema Create(string id, int version, IEnumerable<ContractField> fields)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(fields);
        // Paths compare ordinally, so "a.B" and "a.b" are distinct fields, and matching and import
        // use the same rule.
        var map = new Dictionary<string, ContractField>(StringComparer.Ordinal);
        foreach (var f in fields)
        {
            // A null maxLength passes both checks. Zero or a negative limit is rejected, and so is
            // any limit on a non-string field.
            if (f.MaxLength is { } maxLen && maxLen <= 0)
                throw new ArgumentException($"Contract field '{f.Path}' maxLength must be positive.", nameof(fields));
            if (f.MaxLength is not null && f.Type != FieldType.String)
                throw new ArgumentException($"Contract field '{f.Path}' maxLength is only supported for string fields.", nameof(fields));
            // A caller may declare referenceId only as an exact copy of ReferenceIdField: same
            // type, required flag, enum and maxLength 50, compared by record equality. Any other
            // shape is rejected.
            if (string.Equals(f.Path, ReferenceIdPath, StringComparison.Ordinal) && !f.Equals(ReferenceIdField))
                throw new ArgumentException(
                    $"Contract field '{ReferenceIdPath}' is inherited and must be a required string with maxLength {ReferenceIdMaxLength}.",
                    nameof(fields));
            if (!map.TryAdd(f.Path, f)) throw new ArgumentException($"Duplicate contract field '{f.Path}'.", nameof(fields));
        }

        // Adds the inherited field when the caller left it out. If the caller declared it, the
        // entry is already identical, so every contract holds referenceId.
        map.TryAdd(ReferenceIdPath, ReferenceIdField);
        return new ContractSchema(id, version, map);
    }

    /// <summary>The stable <c>{id, version}</c> reference a ruleset pins to.</summary>
    public ContractRef Ref => new(Id, Version);

    public bool TryGetField(string path, out ContractField field) => Fields.TryGetValue(path, out field!);

    /// <summary>Resolve a path or trailing-wildcard glob against this contract: <c>*</c>, an exact path, or
    /// <c>prefix.*</c>.</summary>
    public IEnumerable<ContractField> Match(string pathOrGlob)
    {
        ArgumentException.ThrowIfNullOrEmpty(pathOrGlob);
        if (pathOrGlob == "*") return Fields.Values;
        if (pathOrGlob.EndsWith(".*", StringComparison.Ordinal))
        {
            // Keeping the dot means "a.*" matches "a.b" and "a.b.c" but neither "a" nor "ab".
            var prefix = pathOrGlob[..^1]; // keeps the trailing dot: a.b.* => a.b.
            return Fields.Values.Where(f => f.Path.StartsWith(prefix, StringComparison.Ordinal));
        }

        // An unknown exact path yields an empty sequence rather than an error.
        return Fields.TryGetValue(pathOrGlob, out var f) ? [f] : [];
    }

    /// <summary>True when <paramref name="path"/> is covered by the given declared inputs (exact path, <c>*</c>, or <c>prefix.*</c>).</summary>
    public static bool IsCovered(string path, IEnumerable<string> inputs)
    {
        foreach (var i in inputs)
        {
            if (i == "*" || string.Equals(i, path, StringComparison.Ordinal)) return true;
            // Same rule as Match: "a.*" covers "a.x.y" at any depth but not "a" itself. An empty
            // inputs list covers nothing.
            if (i.EndsWith(".*", StringComparison.Ordinal) && path.StartsWith(i[..^1], StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>The portable export document (canonical member order = sorted paths).</summary>
    public string ToJson() => JsonSerializer.Serialize(ContractSchemaDocument.From(this), DslJson.Options);

    /// <summary>Canonical bytes for the BundleHash (sorted paths, sorted keys) — deterministic & portable.</summary>
    public string ToCanonicalJson() =>
        CanonicalJson.Serialize(JsonSerializer.SerializeToNode(ContractSchemaDocument.From(this), DslJson.Options)!);

    /// <summary>Deserialize + revalidate (duplicate paths rejected; pattern strings carried verbatim).</summary>
    public static ContractSchema FromJson(string json)
    {
        // Malformed JSON and rule violations from Create both surface as DslParseException.
        try
        {
            var doc = JsonSerializer.Deserialize<ContractSchemaDocument>(json, DslJson.Options)
                      ?? throw new DslParseException("Contract document is null.");
            // Imports go through Create, so they must pass the same rules. An exported document
            // round-trips because its referenceId entry equals ReferenceIdField.
            return Create(doc.Id, doc.Version, doc.Fields);
        }
        catch (JsonException ex) { throw new DslParseException($"Invalid contract schema: {ex.Message}", ex); }
        catch (ArgumentException ex) { throw new DslParseException($"Invalid contract schema: {ex.Message}", ex); }
    }

    /// <inheritdoc />
    public bool Equals(ContractSchema? other) =>
        other is not null && Id == other.Id && Version == other.Version && Fields.Count == other.Fields.Count &&
        Fields.All(kv => other.Fields.TryGetValue(kv.Key, out var f) && f.Equals(kv.Value));

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Id, Version, Fields.Count);
}

/// <summary>Versioned export document for a <see cref="ContractSchema"/>, including inherited platform fields.</summary>
public sealed record ContractSchemaDocument
{
    public required string Id { get; init; }

    public required int Version { get; init; }

    public required IReadOnlyList<ContractField> Fields { get; init; }

    /// <summary>Creates a contract schema document with its fields sorted by path.</summary>
    public static ContractSchemaDocument From(ContractSchema schema) => new()
    {
        Id = schema.Id,
        Version = schema.Version,
        Fields = [.. schema.Fields.Values.OrderBy(f => f.Path, StringComparer.Ordinal)],
    };
}

/// <summary>One typed input path of a contract, with the optional limits input validation enforces.</summary>
public sealed record ContractField(
    string Path, FieldType Type, bool Required = true,
    [property: JsonPropertyName("allowedValues")] string[]? Enum = null,
    int? MaxLength = null)
{
    /// <summary>
    /// A field that is not required may also be null; the two flags are one rule.
    /// </summary>
    [JsonIgnore]
    public bool Nullable => !Required;

    /// <summary>
    /// The name used in the JSON; Enum keeps the constructor's parameter name.
    /// </summary>
    [JsonIgnore]
    public string[]? AllowedValues => Enum;

    /// <summary>
    /// Compares the allowed values by content (ordinal, in order), because an array compares by
    /// reference and a contract read back from JSON would otherwise never equal its source.
    /// </summary>
    public bool Equals(ContractField? other) =>
        other is not null
        && string.Equals(Path, other.Path, StringComparison.Ordinal)
        && Type == other.Type
        && Required == other.Required
        && MaxLength == other.MaxLength
        && (Enum is null
            ? other.Enum is null
            : other.Enum is not null && Enum.AsSpan().SequenceEqual(other.Enum, StringComparer.Ordinal));

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Path, StringComparer.Ordinal);
        hash.Add(Type);
        hash.Add(Required);
        hash.Add(MaxLength);
        hash.Add(Enum?.Length ?? -1);
        if (Enum is not null)
            foreach (var value in Enum)
                hash.Add(value, StringComparer.Ordinal);
        return hash.ToHashCode();
    }
}
