/*
 * Three value types name a versioned ruleset, data contract or connector by id and integer
 * version. All three parse and format through the same VersionedRef helpers, so they accept and
 * print the same text shape. Parse wraps TryParse and throws a FormatException that quotes the
 * rejected text.
 */
using System.Text.Json.Serialization;

namespace Verdict.RuleEngine.Dsl;

/// <summary>A ruleset reference: <c>{id}@v{version}</c>.</summary>
public readonly record struct RulesetRef(string Id, int Version)
{
    public static RulesetRef Parse(string text) => TryParse(text, out var r)
        ? r
        : throw new FormatException($"'{text}' is not a valid ruleset reference (expected '{{id}}@v{{version}}').");

    public static bool TryParse(string text, out RulesetRef result)
    {
        if (VersionedRef.TryParse(text, out var id, out var version))
        {
            result = new RulesetRef(id, version);
            return true;
        }
        // On failure the result is default, with a null Id and Version 0, so callers must check
        // the return value before using it.
        result = default;
        return false;
    }

    public override string ToString() => VersionedRef.Format(Id, Version);
}

/// <summary>A data-contract reference: <c>{id}@v{version}</c>.</summary>
public readonly record struct ContractRef(string Id, int Version)
{
    /// <summary>
    /// Same flow as RulesetRef.Parse; only the message wording differs.
    /// </summary>
    public static ContractRef Parse(string text) => TryParse(text, out var r)
        ? r
        : throw new FormatException($"'{text}' is not a valid contract reference (expected '{{id}}@v{{version}}').");

    public static bool TryParse(string text, out ContractRef result)
    {
        if (VersionedRef.TryParse(text, out var id, out var version))
        {
            result = new ContractRef(id, version);
            return true;
        }
        result = default;
        return false;
    }

    public override string ToString() => VersionedRef.Format(Id, Version);
}

/// <summary>A connector reference: <c>{id}@v{version}</c>.</summary>
public readonly record struct ConnectorRef(string Id, int Version)
{
    /// <summary>
    /// Same flow as RulesetRef.Parse; only the message wording differs.
    /// </summary>
    public static ConnectorRef Parse(string text) => TryParse(text, out var r)
        ? r
        : throw new FormatException($"'{text}' is not a valid connector reference (expected '{{id}}@v{{version}}').");

    public static bool TryParse(string text, out ConnectorRef result)
    {
        if (VersionedRef.TryParse(text, out var id, out var version))
        {
            result = new ConnectorRef(id, version);
            return true;
        }
        result = default;
        return false;
    }

    public override string ToString() => VersionedRef.Format(Id, Version);
}
