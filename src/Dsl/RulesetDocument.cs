namespace Verdict.RuleEngine.Dsl;

/// <summary>A ruleset as authored: its identity, the contract it reads and its node graph.</summary>
public sealed record RulesetDocument
{
    public required string RulesetId { get; init; }

    public required string Name { get; init; }

    /// <summary>
    /// The pinned input contract as <c>{id}@v{version}</c>; kept as text so a malformed value still
    /// loads and is reported by validation.
    /// </summary>
    public required string ContractVersion { get; init; }

    /// <summary>
    /// Not nullable, so a document without one runs with EvaluateAll, the enum's default.
    /// </summary>
    public EvaluationStrategy Strategy { get; init; }

    public required IReadOnlyList<RuleNode> Nodes { get; init; }

    /// <summary>
    /// Returns null when there is no start node or more than one, since either way the entry point
    /// is ambiguous.
    /// </summary>
    public StartNode? FindStart()
    {
        StartNode? start = null;
        foreach (var node in Nodes)
        {
            if (node is not StartNode s)
                continue;
            if (start is not null)
                return null;
            start = s;
        }
        return start;
    }
}
