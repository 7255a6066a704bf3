using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Validation;

/// <summary>
/// Structure of a ruleset graph. Flow-sensitive checks rely on TopologicalOrder, so it is only
/// filled when the graph is structurally sound.
/// </summary>
public sealed record GraphAnalysis(
    StartNode? Start,
    bool IsStructurallySound,
    IReadOnlyList<RuleNode> TopologicalOrder,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Predecessors);

/// <summary>
/// Reports the RS00x/RS01x graph findings. Nodes are keyed by id with the first definition
/// winning, as the executor resolves them, so analysis and execution see the same graph.
/// </summary>
public static class GraphAnalyzer
{
    public static GraphAnalysis Analyze(RulesetDocument document, ICollection<ValidationFinding> findings)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(findings);

        var start = document.FindStart();
        if (start is null)
            Add(findings, ValidationCodes.StartNodeCount, null,
                $"Expected exactly one start node but found {document.Nodes.Count(n => n is StartNode)}.");

        var nodes = new Dictionary<string, RuleNode>(StringComparer.Ordinal);
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        var sound = start is not null;
        foreach (var node in document.Nodes)
        {
            if (nodes.TryAdd(node.Id, node))
                index[node.Id] = index.Count;
            else
            {
                sound = false;
                Add(findings, ValidationCodes.DuplicateNodeId, node.Id,
                    $"Node id '{node.Id}' is already used by an earlier node.");
            }
        }

        // Every node in the document counts, reachable or not, so a join's entry scope can be
        // built from whichever predecessors were actually visited.
        var predecessors = nodes.Keys.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);
        foreach (var node in document.Nodes)
        {
            // A target listed twice (several switch cases) is still one edge.
            foreach (var target in node.Successors.Distinct(StringComparer.Ordinal))
            {
                if (predecessors.TryGetValue(target, out var preds))
                {
                    if (!preds.Contains(node.Id, StringComparer.Ordinal))
                        preds.Add(node.Id);
                }
                else
                {
                    sound = false;
                    Add(findings, ValidationCodes.DanglingReference, node.Id,
                        $"Node '{node.Id}' points to '{target}', which does not exist.");
                }
            }
        }

        if (FindCycles(document, nodes, findings))
            sound = false;

        var reachable = new List<RuleNode>();
        if (start is not null)
        {
            var seen = Reach(start, nodes);
            foreach (var node in document.Nodes)
            {
                // Later duplicates are already reported as RS003, not again as unreachable.
                if (!ReferenceEquals(nodes[node.Id], node))
                    continue;
                if (!seen.Contains(node.Id))
                {
                    Add(findings, ValidationCodes.UnreachableNode, node.Id,
                        $"Node '{node.Id}' is not reachable from start node '{start.Id}'.");
                    continue;
                }
                reachable.Add(node);
                if (node is not OutcomeNode && !node.Successors.Any(nodes.ContainsKey))
                    Add(findings, ValidationCodes.PathDoesNotTerminate, node.Id,
                        $"Node '{node.Id}' has no existing target, so its path ends without an outcome.");
            }
        }

        var order = sound ? TopologicalSort(reachable, predecessors, index) : [];
        var readOnlyPredecessors = predecessors.ToDictionary(
            kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value, StringComparer.Ordinal);
        return new GraphAnalysis(start, sound, order, readOnlyPredecessors);
    }

    /// <summary>Ids reachable from start, following only edges to existing nodes.</summary>
    private static HashSet<string> Reach(StartNode start, Dictionary<string, RuleNode> nodes)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal) { start.Id };
        var pending = new Stack<RuleNode>();
        pending.Push(start);
        while (pending.Count > 0)
            foreach (var target in pending.Pop().Successors)
                if (nodes.TryGetValue(target, out var next) && seen.Add(target))
                    pending.Push(next);
        return seen;
    }

    /// <summary>
    /// Depth-first from each node in document order; every back edge is one cycle, reported with
    /// the path it closes, so the same document always yields the same findings.
    /// </summary>
    private static bool FindCycles(RulesetDocument document, Dictionary<string, RuleNode> nodes,
        ICollection<ValidationFinding> findings)
    {
        var done = new HashSet<string>(StringComparer.Ordinal);
        var path = new List<string>();
        var found = false;

        void Visit(RuleNode node)
        {
            path.Add(node.Id);
            foreach (var target in node.Successors.Distinct(StringComparer.Ordinal))
            {
                var at = path.IndexOf(target);
                if (at >= 0)
                {
                    found = true;
                    var cycle = path.Skip(at).Append(target);
                    Add(findings, ValidationCodes.Cycle, target,
                        $"Cycle: {string.Join(" → ", cycle)}.");
                }
                else if (!done.Contains(target) && nodes.TryGetValue(target, out var next))
                    Visit(next);
            }
            path.RemoveAt(path.Count - 1);
            done.Add(node.Id);
        }

        foreach (var node in document.Nodes)
            if (ReferenceEquals(nodes[node.Id], node) && !done.Contains(node.Id))
                Visit(node);
        return found;
    }

    /// <summary>
    /// Kahn's algorithm over the reachable nodes; the ready node earliest in the document goes
    /// first, so the order is deterministic.
    /// </summary>
    private static List<RuleNode> TopologicalSort(List<RuleNode> reachable,
        Dictionary<string, List<string>> predecessors, Dictionary<string, int> index)
    {
        var byIndex = reachable.ToDictionary(n => index[n.Id]);
        // Only edges from reachable nodes count; an unreachable predecessor never runs.
        var waiting = reachable.ToDictionary(n => n.Id, _ => 0, StringComparer.Ordinal);
        foreach (var node in reachable)
            waiting[node.Id] = predecessors[node.Id].Count(waiting.ContainsKey);
        var ready = new SortedSet<int>(reachable.Where(n => waiting[n.Id] == 0).Select(n => index[n.Id]));
        var order = new List<RuleNode>(reachable.Count);
        while (ready.Count > 0)
        {
            var node = byIndex[ready.Min];
            ready.Remove(ready.Min);
            order.Add(node);
            foreach (var target in node.Successors.Distinct(StringComparer.Ordinal))
                if (waiting.ContainsKey(target) && --waiting[target] == 0)
                    ready.Add(index[target]);
        }
        return order;
    }

    private static void Add(ICollection<ValidationFinding> findings, string code, string? nodeId, string message)
        // ValidationFinding declares NodeId non-nullable, but null is its document-level value.
        => findings.Add(new ValidationFinding(code, ValidationSeverity.Error, nodeId!, message));
}
