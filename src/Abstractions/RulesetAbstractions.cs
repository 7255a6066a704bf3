using Verdict.RuleEngine.Execution;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>
/// How the runtime selects which version of a ruleset to execute.
/// </summary>
public abstract record VersionSelector
{
    /// <summary>
    /// Private, so only the records nested here can derive. A selector is therefore always Pinned
    /// or LatestPublished, and matching on those two covers every case.
    /// </summary>
    private VersionSelector()
    {
    }

    /// <summary>Pin to an exact version. Strongly prefer this in production.</summary>
    public sealed record Pinned(int Version) : VersionSelector
    {
        /// <summary>
        /// Replaces the record's generated text, so Pin(3) prints "v3".
        /// </summary>
        public override string ToString() => $"v{Version}";
    }

    /// <summary>
    /// Use whichever version is currently the latest published. Convenient but
    /// risky in production — pin to a specific version once you've validated it.
    /// </summary>
    public sealed record LatestPublished : VersionSelector
    {
        /// <summary>
        /// LatestPublished has no members, so every instance compares equal and prints the same,
        /// not just Latest.
        /// </summary>
        public override string ToString() => "latest-published";
    }

    /// <summary>Singleton convenience accessor for the latest-published selector.</summary>
    public static VersionSelector Latest { get; } = new LatestPublished();

    /// <summary>Convenient pinned-version constructor.</summary>
    public static VersionSelector Pin(int version) => new Pinned(version);
}

/// <summary>
/// Thrown when a ruleset cannot be resolved during host execution.
/// </summary>
public sealed class RulesetNotFoundException : Exception
{
    /// <summary>Initializes a new instance.</summary>
    public RulesetNotFoundException()
    {
    }

    /// <summary>Initializes a new instance with the specified message.</summary>
    public RulesetNotFoundException(string message)
        : base(message)
    {
    }

    /// <summary>Initializes a new instance with the specified message and inner exception.</summary>
    public RulesetNotFoundException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
