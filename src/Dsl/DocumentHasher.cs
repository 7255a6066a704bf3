using System.Security.Cryptography;

namespace Verdict.RuleEngine.Dsl;

/// <summary>Content hash of a ruleset document, recorded with each decision to show what ran.</summary>
public static class DocumentHasher
{
    /// <summary>
    /// Hashes the canonical ASCII-only JSON, so equal documents give the same hash whatever their
    /// original key order, spacing or number spelling.
    /// </summary>
    public static string ComputeHash(RulesetDocument document)
    {
        var bytes = CanonicalJson.SerializeToUtf8Bytes(DslJson.ToJsonNode(document), asciiOnly: true);
        return Convert.ToHexStringLower(SHA256.HashData(bytes));
    }
}
