// Stand-in for the host's connectors (IConnectorRegistry and the IConnector it hands out): each operation
// answers from rows held in memory instead of a database or an HTTP service.
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Stubs;

/// <summary>
/// Resolves a connector reference to an in-memory table connector. An operation's answer is the
/// first row whose columns equal every parameter of the call (compared in canonical JSON, so 42 and
/// 42.0 match); <c>rowFound</c> says whether one did.
/// </summary>
public sealed class InMemoryConnectorRegistry : IConnectorRegistry
{
    private readonly Dictionary<ConnectorRef, TableConnector> _connectors = [];

    /// <summary>Puts rows in for one operation of a connector version.</summary>
    public InMemoryConnectorRegistry AddRows(ConnectorRef @ref, string operation, params IEnumerable<JsonObject> rows)
    {
        if (!_connectors.TryGetValue(@ref, out var connector))
            _connectors[@ref] = connector = new TableConnector();
        connector.Rows[operation] = [.. rows];
        return this;
    }

    /// <summary>An unknown reference throws ConnectorException, which the executor turns into the node's error path.</summary>
    public Task<IConnector> ResolveAsync(ConnectorRef @ref, ExecutionMode mode, CancellationToken ct)
        => _connectors.TryGetValue(@ref, out var connector)
            ? Task.FromResult<IConnector>(connector)
            : throw new ConnectorException($"Connector {@ref} is not registered.");

    private sealed class TableConnector : IConnector
    {
        public Dictionary<string, List<JsonObject>> Rows { get; } = new(StringComparer.Ordinal);

        public ConnectorKind Kind => ConnectorKind.Db;

        public Task<ConnectorResult> InvokeAsync(string operation, IReadOnlyDictionary<string, JsonValue> parameters,
            ConnectorInvocationContext ctx, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            if (!Rows.TryGetValue(operation, out var rows))
                return Task.FromResult(new ConnectorResult
                {
                    Success = false, Outputs = [], Status = "error", Error = $"Unknown operation '{operation}'.",
                });
            var row = rows.FirstOrDefault(r => parameters.All(p =>
                r.TryGetPropertyValue(p.Key, out var column)
                && CanonicalJson.Serialize(column) == CanonicalJson.Serialize(p.Value)));
            var outputs = row is null ? [] : (JsonObject)row.DeepClone();
            outputs[DbOperation.RowFoundOutput] = row is not null;
            return Task.FromResult(new ConnectorResult { Success = true, Outputs = outputs, Status = "ok" });
        }
    }
}
