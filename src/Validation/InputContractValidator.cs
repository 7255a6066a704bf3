/*
 * Checks a JSON input object against a contract's field definitions and collects every problem
 * instead of stopping at the first. Validate walks the contract fields in ordinal path order and
 * resolves each dotted path through nested objects and arrays. It then applies path-shape, null,
 * type, length and allowed-value checks in that order, so each field yields at most one finding.
 * EnsureValid wraps Validate and turns a non-empty result into an exception carrying the contract
 * reference and all findings.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Execution.Expressions;

namespace Verdict.RuleEngine.Validation;

/// <summary>Validates runtime input against a resolved, immutable contract version.</summary>
public static class InputContractValidator
{
    public static IReadOnlyList<InputValidationFinding> Validate(ContractSchema contract, JsonObject input)
    {
        System.ArgumentNullException.ThrowIfNull(contract);
        System.ArgumentNullException.ThrowIfNull(input);
        var findings = new List<InputValidationFinding>();
        // Ordinal ordering by path makes the findings order stable whatever the dictionary order;
        // for example "a.b" sorts before "a_c" because '.' precedes '_'.
        foreach (var field in contract.Fields.Values.OrderBy(static f => f.Path, StringComparer.Ordinal))
        {
            var (value, blocked) = Resolve(input, field.Path);
            // A blocked path means some parent was a primitive, or an array addressed by a
            // non-numeric segment. A missing parent instead counts as absent and falls through to
            // the required check.
            if (blocked) findings.Add(new("Input.Path", field.Path, "A parent value has the wrong shape for this field's nested path."));
            else if (value is null || value.GetValueKind() == JsonValueKind.Null)
            { if (!field.Nullable) findings.Add(new("Input.Required", field.Path, "This field is required and cannot be null.")); }
            else if (!MatchesType(value, field.Type)) findings.Add(new("Input.Type", field.Path,
                "Expected " + field.Type.ToToken() + (field.Type == FieldType.Date
                    ? " (a valid date or date-time string)" : string.Empty) + "; do not send a different JSON type."));
            else
            {
                // Length counts UTF-16 code units, so a limit of 5 rejects "abcdef". Because this
                // is an else-if, a value that is too long is not also checked against
                // allowedValues.
                if (field.MaxLength is { } maxLength && value.GetValue<string>().Length > maxLength) findings.Add(new("Input.MaxLength", field.Path, $"Must be no longer than {maxLength} characters."));
                else if (field.AllowedValues is { } allowed)
                {
                    // Objects and arrays are compared by canonical serialization and scalars by
                    // their switch key, so allowedValues entries must be stored in the matching
                    // form.
                    var key = value is JsonObject or JsonArray ? CanonicalJson.Serialize(value) : RuleValue.FromJson(value).ToSwitchKey();
                    if (!allowed.Contains(key, StringComparer.Ordinal)) findings.Add(new("Input.AllowedValue", field.Path, "Choose a value from this field's contract allowedValues."));
                }
            }
        }
        return findings;
    }

    public static void EnsureValid(ContractSchema contract, JsonObject input)
    {
        var findings = Validate(contract, input);
        // The exception is raised only when at least one finding exists, and it carries the full
        // list, not just the first problem.
        if (findings.Count > 0) throw new InputValidationException(contract.Ref.ToString(), findings);
    }

    /// <summary>
    /// Number needs a JSON number that also converts to decimal, so a number outside decimal range
    /// is reported as a type mismatch. Unknown field types never match.
    /// </summary>
    private static bool MatchesType(JsonNode value, FieldType type) => type switch
    {
        FieldType.String => value.GetValueKind() == JsonValueKind.String,
        FieldType.Number => value is JsonValue v && v.GetValueKind() == JsonValueKind.Number && CanonicalJson.TryGetDecimal(v, out _),
        FieldType.Bool => value.GetValueKind() is JsonValueKind.True or JsonValueKind.False,
        FieldType.Date => value.GetValueKind() == JsonValueKind.String && RuleValue.TryParseDate(value.GetValue<string>(), out _),
        FieldType.Array => value is JsonArray,
        FieldType.Object => value is JsonObject,
        _ => false
    };

    /// <summary>Resolves dotted paths, including non-negative decimal indexes for array segments.</summary>
    private static (JsonNode? Value, bool PathBlocked) Resolve(JsonObject input, string path)
    {
        JsonNode? current = input;
        // Splitting on '.' means a property name that itself contains a dot cannot be addressed.
        foreach (var segment in path.Split('.'))
        {
            switch (current)
            {
                // A JSON null in the middle of a path makes the field absent rather than blocked.
                case null: return (null, false);
                case JsonObject o:
                    if (!o.TryGetPropertyValue(segment, out current)) return (null, false);
                    break;
                // NumberStyles.None rejects signs and whitespace, so "-1" or " 0" does not parse
                // and the path is blocked. An index too large for int also fails to parse and is
                // blocked.
                case JsonArray array when int.TryParse(segment, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var index):
                    if (index >= array.Count) return (null, false);
                    current = array[index];
                    break;
                default: return (null, true);
            }
        }
        return (current, false);
    }
}

public sealed class ValidationContext
{
    /// <summary>
    /// A shared instance with empty lookup tables and referential checks switched off.
    /// </summary>
    public static ValidationContext Local { get; } = new() { ReferentialChecks = false };
    /// <summary>If false, only intrinsic rule structure is checked (for unsaved editor state).</summary>
    public bool ReferentialChecks { get; init; } = true;
    public IReadOnlyDictionary<ConnectorRef, Connectors.ConnectorVersionRecord> Connectors { get; init; } =
        new Dictionary<ConnectorRef, Connectors.ConnectorVersionRecord>();
    public IReadOnlyDictionary<RulesetRef, RulesetVersionRecord> SubRulesets { get; init; } =
        new Dictionary<RulesetRef, RulesetVersionRecord>();
    public IReadOnlyDictionary<ContractRef, ContractSchema> Contracts { get; init; } =
        new Dictionary<ContractRef, ContractSchema>();
}

/// <summary>One problem with runtime input; Path names the contract field so a caller can point at it.</summary>
public sealed record InputValidationFinding(string Code, string Path, string Message);

/// <summary>
/// Thrown before any rule runs when input does not satisfy its contract, carrying every finding
/// so the caller can fix all of them at once.
/// </summary>
public sealed class InputValidationException : Exception
{
    public InputValidationException(string contractRef, IReadOnlyList<InputValidationFinding> findings)
        : base($"Input does not satisfy contract {contractRef}: "
               + string.Join("; ", findings.Select(static f => $"{f.Path}: {f.Message}")))
    {
        ContractRef = contractRef;
        Findings = findings;
    }

    public string ContractRef { get; }

    public IReadOnlyList<InputValidationFinding> Findings { get; }
}
