namespace Verdict.RuleEngine.Abstractions;

/// <summary>One redaction instruction.</summary>
public sealed record RedactionRule(string Path, RedactionStrategy Strategy);

/// <summary>
/// A redaction profile applies a set of <see cref="RedactionRule"/>s to fact paths.
/// Composition is additive: later profiles' rules append to earlier ones.
/// </summary>
public sealed record RedactionProfile(IReadOnlyList<RedactionRule> Rules)
{
    /// <summary>An empty profile (no redactions).</summary>
    public static readonly RedactionProfile Empty = new(Array.Empty<RedactionRule>());

    /// <summary>
    /// Append <paramref name="other"/>'s rules to this profile, returning a new
    /// profile. Useful for stacking installation-level → environment-level →
    /// per-execution profiles.
    /// </summary>
    public RedactionProfile Merge(RedactionProfile other)
    {
        // A null profile adds nothing, so the same instance is returned rather than a copy.
        if (other is null)
        {
            return this;
        }

        // Sized for both lists. This profile's rules come first, and rules that repeat a path are
        // all kept.
        var combined = new List<RedactionRule>(Rules.Count + other.Rules.Count);
        combined.AddRange(Rules);
        combined.AddRange(other.Rules);
        return new RedactionProfile(combined);
    }
}
