using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Verdict.RuleEngine.Execution.Expressions;

/// <summary>
/// Snapshot path resolver aligned with <c>expression-language.md</c>.
/// </summary>
public sealed class EvaluationScope
{
    /// <summary>Reserved path prefix for scope variables.</summary>
    public const string VarsPrefix = "vars";

    /// <summary>Reserved path prefix for score accumulators.</summary>
    public const string AccumulatorsPrefix = "accumulators";

    private readonly Dictionary<string, RuleValue> _vars = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JsonObject> _outputs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, decimal> _accumulators = new(StringComparer.Ordinal);

    /// <summary>Initializes a scope over the flow input JSON object.</summary>
    public EvaluationScope(JsonObject input)
    {
        Input = input ?? throw new ArgumentNullException(nameof(input));
    }

    /// <summary>Flow input payload.</summary>
    public JsonObject Input { get; }

    /// <summary>Module-scoped variables.</summary>
    public IReadOnlyDictionary<string, RuleValue> Variables => _vars;

    /// <summary>Connector outputs keyed by connector ref id.</summary>
    public IReadOnlyDictionary<string, JsonObject> Outputs => _outputs;

    /// <summary>Named score accumulators.</summary>
    public IReadOnlyDictionary<string, decimal> Accumulators => _accumulators;

    /// <summary>Sets a variable binding.</summary>
    public void SetVariable(string name, RuleValue value) => _vars[name] = value;

    /// <summary>Gets a variable binding or <see cref="RuleValue.Null"/>.</summary>
    public RuleValue GetVariable(string name) =>
        _vars.TryGetValue(name, out var value) ? value : RuleValue.Null;

    /// <summary>Records a connector output snapshot.</summary>
    public void SetOutput(string name, JsonObject output) => _outputs[name] = output;

    /// <summary>Adds to an accumulator (missing accumulators start at zero).</summary>
    public decimal AddToAccumulator(string name, decimal delta)
    {
        // Missing accumulators start at zero, so the first add simply stores the delta; adding 5
        // then -2 leaves 3.
        var current = _accumulators.TryGetValue(name, out var value) ? value : 0m;
        var next = current + delta;
        _accumulators[name] = next;
        return next;
    }

    /// <summary>Gets an accumulator value (zero when unset).</summary>
    public decimal GetAccumulator(string name) =>
        _accumulators.TryGetValue(name, out var value) ? value : 0m;

    /// <summary>Sum of all accumulators, or null when none are registered.</summary>
    public decimal? TotalScore => _accumulators.Count == 0
        ? null
        : _accumulators.Values.Sum();

    /// <summary>Resolves a dot-delimited path.</summary>
    public RuleValue ResolvePath(string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        var segments = path.Split('.');

        var first = segments[0];
        if (string.Equals(first, VarsPrefix, StringComparison.Ordinal))
        {
            // A bare "vars" names no variable and resolves to Null rather than to the whole
            // variable map.
            if (segments.Length < 2)
            {
                return RuleValue.Null;
            }

            var variable = GetVariable(segments[1]);
            // Deeper segments only work when the variable holds an object or array; other values
            // give Null.
            return segments.Length == 2 ? variable : Descend(variable, segments.AsSpan(2));
        }

        if (string.Equals(first, AccumulatorsPrefix, StringComparison.Ordinal))
        {
            if (segments.Length == 2 && _accumulators.TryGetValue(segments[1], out var acc))
            {
                return RuleValue.FromNumber(acc);
            }

            // "accumulators.x" on an unset accumulator reads as 0, matching GetAccumulator, while
            // deeper paths such as "accumulators.x.y" give Null since accumulators are plain
            // numbers.
            return segments.Length == 2 ? RuleValue.FromNumber(0m) : RuleValue.Null;
        }

        // Outputs win over Input for the first segment; the output name itself is dropped before
        // walking the JSON.
        if (_outputs.TryGetValue(first, out var output))
        {
            return ResolveJsonPath(output, segments.AsSpan(1));
        }

        // A first segment that is neither reserved nor a recorded output is read from Input with
        // all segments, so an output named like an input field hides that field.
        return ResolveJsonPath(Input, segments);
    }

    /// <summary>Resolves arbitrary segments against a JSON object root.</summary>
    public static RuleValue ResolveJsonPath(JsonNode? root, ReadOnlySpan<string> segments)
    {
        JsonNode? current = root;
        foreach (var segment in segments)
        {
            switch (current)
            {
                case JsonObject obj:
                    // A missing property ends the walk with Null, so absent fields never throw.
                    if (!obj.TryGetPropertyValue(segment, out current))
                    {
                        return RuleValue.Null;
                    }

                    break;
                // Only an all-digit segment counts as an array index: NumberStyles.None rejects
                // signs, spaces and "+1", so "-1" or " 0" on an array falls to default and yields
                // Null.
                case JsonArray arr when int.TryParse(segment, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var index):
                    if ((uint)index >= (uint)arr.Count)
                    {
                        return RuleValue.Null;
                    }

                    current = arr[index];
                    break;
                default:
                    return RuleValue.Null;
            }
        }

        // Reaching a JSON null leaf also yields Null through FromJson.
        return RuleValue.FromJson(current);
    }

    private static RuleValue Descend(RuleValue value, ReadOnlySpan<string> segments)
    {
        if (segments.Length == 0)
        {
            return value;
        }

        return value switch
        {
            ObjectValue obj => ResolveJsonPath(obj.Value, segments),
            ArrayValue arr => ResolveJsonPath(arr.ToJson(), segments),
            _ => RuleValue.Null,
        };
    }
}
