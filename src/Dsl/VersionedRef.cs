/*
 * Splits a policy reference at its last "@v" into an id and a positive major version, and Format
 * joins the two parts back with culture-invariant digits.
 */
using System;
using System.Globalization;

namespace Verdict.RuleEngine.Dsl;

/// <summary>
/// Parses and formats versioned policy references of the form <c>&lt;policy-id&gt;@v&lt;major&gt;</c>.
/// </summary>
public static class VersionedRef
{
    public static bool TryParse(string? text, out string id, out int version)
    {
        id = string.Empty;
        version = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Takes the last marker, so "a@vb@v2" gives the id "a@vb" and version 2.
        int split = text.LastIndexOf("@v", StringComparison.Ordinal);
        // Rejects an empty id ("@v1") and a missing version ("x@v").
        if (split <= 0 || split + 2 >= text.Length)
        {
            return false;
        }

        string idPart = text[..split];
        // NumberStyles.None rejects signs and whitespace, so "x@v+1" fails. Overflow and "x@v0"
        // also fail. For "risk-score@v3", split is 10, giving id "risk-score" and version 3.
        if (!int.TryParse(
            text[(split + 2)..],
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out int major) || major <= 0)
        {
            return false;
        }

        id = idPart;
        version = major;
        return true;
    }

    public static string Format(string id, int version)
        => string.Create(CultureInfo.InvariantCulture, $"{id}@v{version}");
}
