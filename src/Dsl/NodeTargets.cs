/*
 * Holds one or more target node ids as an ordered list that can't be changed from outside and is
 * never empty or holds a blank id. Instances come from a single string (implicitly or through
 * FromString) or from a sequence, and both paths run the same checks in the sequence constructor.
 * Equality and hashing compare the ids ordinally and in order.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Verdict.RuleEngine.Dsl;

/// <summary>
/// One-or-many target node ids. Mirrors the TS <c>NodeTargets</c> union: a single
/// string OR an array of strings. Records hold it by value, so it normalizes to a
/// non-empty read-only list.
/// </summary>
[JsonConverter(typeof(NodeTargetsJsonConverter))]
public sealed class NodeTargets : IReadOnlyList<string>, IEquatable<NodeTargets>
{
    private readonly string[] _ids;

    public NodeTargets(IEnumerable<string> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // The input is copied into a private array, so later changes to the caller's collection
        // don't change the targets.
        _ids = ids.ToArray();
        if (_ids.Length == 0)
            throw new ArgumentException("At least one target node id is required.", nameof(ids));
        foreach (var id in _ids)
        {
            // Null, empty and whitespace-only ids are all rejected; for example ["a", " "] throws.
            if (string.IsNullOrWhiteSpace(id))
                throw new ArgumentException("Target node ids must not be empty.", nameof(ids));
        }
    }

    public NodeTargets(string id) : this([id]) { }

    public bool IsSingle => _ids.Length == 1;

    /// <summary>
    /// Throws for multiple targets, so callers check IsSingle first.
    /// </summary>
    public string Single => _ids.Length == 1
        ? _ids[0]
        : throw new InvalidOperationException("Edge has multiple targets.");

    public int Count => _ids.Length;

    public string this[int index] => _ids[index];

    public static implicit operator NodeTargets(string id) => new(id);

    public static NodeTargets FromString(string id) => new(id);

    public IEnumerator<string> GetEnumerator() => ((IEnumerable<string>)_ids).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Order matters: ["a", "b"] does not equal ["b", "a"].
    /// </summary>
    public bool Equals(NodeTargets? other) =>
        other is not null && _ids.AsSpan().SequenceEqual(other._ids, StringComparer.Ordinal);

    public override bool Equals(object? obj) => Equals(obj as NodeTargets);

    /// <summary>
    /// Hashes the same ids in the same order with the same ordinal comparer as Equals, so equal
    /// instances hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var id in _ids)
            hash.Add(id, StringComparer.Ordinal);
        return hash.ToHashCode();
    }

    public override string ToString() => IsSingle ? _ids[0] : "[" + string.Join(", ", _ids) + "]";
}
