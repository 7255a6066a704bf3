/*
 * Substitutes field values and connector parameters according to a redaction profile. The
 * constructor sorts each profile rule into a field list or a connector list by its "connector:"
 * prefix. RedactField and RedactConnectorParameter scan their own list in profile order, and the
 * last matching rule picks the strategy. Apply then replaces the value, while null values pass
 * through untouched.
 */
using System.Security.Cryptography;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Execution.Expressions;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Execution;

/// <summary>Stored-form-only redaction: field values and connector parameters matched by
/// the profile are substituted before they are kept. Mask → "***",
/// Hash → "sha256:" + hex digest (over the value's serialized JSON), Omit → "⟨omitted⟩".</summary>
public sealed class ProfileRedactor : IValueRedactor
{
    public const string MaskText = "***";
    public const string OmittedText = "⟨omitted⟩";

    private const string ConnectorPrefix = "connector:";
    private readonly List<(string Path, RedactionStrategy Strategy)> _fieldRules = [];
    private readonly List<(string Ref, string Param, RedactionStrategy Strategy)> _connectorRules = [];

    public ProfileRedactor(RedactionProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        foreach (var rule in profile.Rules)
        {
            if (rule.Path.StartsWith(ConnectorPrefix, StringComparison.Ordinal))
            {
                // Split with a count of 2 keeps any later colons in the parameter:
                // "connector:crm:a:b" gives ref "crm" and parameter "a:b", while "connector:crm"
                // alone gets parameter "*".
                var rest = rule.Path[ConnectorPrefix.Length..].Split(':', 2);
                _connectorRules.Add((rest[0], rest.Length > 1 ? rest[1] : "*", rule.Strategy));
            }
            else
            {
                _fieldRules.Add((rule.Path, rule.Strategy));
            }
        }
    }

    /// <summary>A null/empty profile yields the identity redactor (the zero-cost path).</summary>
    public static IValueRedactor Create(RedactionProfile? profile)
        => profile is null || profile.Rules.Count == 0 ? NullValueRedactor.Instance : new ProfileRedactor(profile);

    public RuleValue RedactField(string path, RuleValue value)
    {
        RedactionStrategy? best = null;
        foreach (var (rule, strategy) in _fieldRules)
        {
            if (Matches(rule, path))
            {
                best = strategy; // last match wins
            }
        }
        return best is null ? value : Apply(best.Value, value);
    }

    public RuleValue RedactConnectorParameter(string connectorRef, string parameter, RuleValue value)
    {
        RedactionStrategy? best = null;
        foreach (var (refName, param, strategy) in _connectorRules)
        {
            // Either part may be "*", so "connector:*:token" redacts the "token" parameter of
            // every connector.
            if ((refName == "*" || string.Equals(refName, connectorRef, StringComparison.Ordinal))
                && (param == "*" || string.Equals(param, parameter, StringComparison.Ordinal)))
            {
                best = strategy;
            }
        }
        return best is null ? value : Apply(best.Value, value);
    }

    public static bool Matches(string rulePath, string path)
    {
        if (rulePath == "*")
        {
            return true;
        }
        // A trailing ".*" becomes a prefix test on everything but the star: "user.*" matches
        // "user.email" and "user.a.b" but not "user" itself; any other rule path must match
        // exactly.
        return rulePath.EndsWith(".*", StringComparison.Ordinal)
            ? path.StartsWith(rulePath[..^1], StringComparison.Ordinal)
            : string.Equals(rulePath, path, StringComparison.Ordinal);
    }

    public static RuleValue Apply(RedactionStrategy strategy, RuleValue value)
    {
        // Null values are returned unchanged under every strategy, so a missing value stays
        // distinguishable from a redacted one.
        if (value.IsNull)
        {
            return value;
        }
        return strategy switch
        {
            RedactionStrategy.Mask => RuleValue.FromString(MaskText),
            RedactionStrategy.Hash => RuleValue.FromString("sha256:"
                + Convert.ToHexStringLower(SHA256.HashData(
                    CanonicalJson.SerializeToUtf8Bytes(value.ToJson(), false)))),
            RedactionStrategy.Omit => RuleValue.FromString(OmittedText),
            _ => throw new ArgumentOutOfRangeException(nameof(strategy)),
        };
    }
}
