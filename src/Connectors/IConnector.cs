using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Connectors;

/// <summary>
/// Runs a named operation with JSON parameter values.
/// </summary>
public interface IConnector
{
    ConnectorKind Kind { get; }
    Task<ConnectorResult> InvokeAsync(
        string operation,
        IReadOnlyDictionary<string, JsonValue> parameters,
        ConnectorInvocationContext ctx,
        CancellationToken ct);
}

public interface IConnectorFactory
{
    ConnectorKind Kind { get; }
    /// <summary>
    /// The execution mode is an input, so one stored record may yield different connectors per
    /// mode.
    /// </summary>
    IConnector Create(ConnectorVersionRecord record, ExecutionMode mode);
}

public interface IConnectorRegistry
{
    /// <summary>
    /// Resolution also depends on the execution mode, not only the reference.
    /// </summary>
    Task<IConnector> ResolveAsync(ConnectorRef @ref, ExecutionMode mode, CancellationToken ct);
}

public interface IConnectorDefinitionStore
{
    Task<ConnectorVersionRecord> GetAsync(ConnectorRef @ref, CancellationToken ct);
    /// <summary>
    /// Nullable result: callers must handle a connector with no published version.
    /// </summary>
    Task<ConnectorVersionRecord?> GetLatestPublishedAsync(string connectorId, CancellationToken ct);
    Task<ConnectorVersionRecord> SaveDraftAsync(ConnectorDefinition definition, string author, CancellationToken ct);
    Task<ConnectorVersionRecord> UpdateDraftAsync(string connectorId, int version, ConnectorDefinition definition, string actor, CancellationToken ct);
    Task DeleteDraftAsync(string connectorId, int version, string actor, CancellationToken ct);
    /// <summary>
    /// Connector versions use the same RulesetState lifecycle as rulesets.
    /// </summary>
    Task<ConnectorVersionRecord> TransitionAsync(string connectorId, int version, Versioning.RulesetState toState, Abstractions.TransitionContext ctx, CancellationToken ct);
    Task<IReadOnlyList<ConnectorVersionRecord>> ListVersionsAsync(string connectorId, CancellationToken ct);
    /// <summary>
    /// Recorded exchanges are matched by reference, operation and parameter hash; null means none
    /// was recorded.
    /// </summary>
    Task<RecordedExchange?> FindRecordedExchangeAsync(ConnectorRef @ref, string operation, string paramHash, CancellationToken ct);
    Task SaveRecordedExchangeAsync(RecordedExchange exchange, CancellationToken ct);
}

public interface ISecretResolver
{
    /// <summary>
    /// ValueTask lets implementations return a cached secret without allocating a Task.
    /// </summary>
    ValueTask<string> ResolveAsync(string name, CancellationToken ct);
}

/// <summary>
/// A stored connector response, keyed by reference, operation and parameter hash so a run can
/// be replayed without calling the real system.
/// </summary>
public sealed record RecordedExchange(ConnectorRef ConnectorRef, string Operation, string ParamHash, ConnectorResult Result);

/// <summary>
/// Outcome of one connector call. Failures are returned rather than thrown, so the node's
/// OnErrorBehavior decides what happens next.
/// </summary>
public sealed record ConnectorResult
{
    public required bool Success { get; init; }
    public required JsonObject Outputs { get; init; }

    /// <summary>Short status word for the trace: "ok", "error", "timeout", ...</summary>
    public required string Status { get; init; }

    /// <summary>Includes the connector's own internal retries, so the trace shows the real count.</summary>
    public int Attempts { get; init; } = 1;

    public string? Error { get; init; }

    /// <summary>Lets a successful call still ask for manual review.</summary>
    public bool ForceFlag { get; init; }
}

/// <summary>
/// Identifies the calling run and node, so a connector can pick its behavior by mode and tag what
/// it logs or records.
/// </summary>
public sealed record ConnectorInvocationContext(
    ExecutionMode Mode,
    string RulesetId,
    int Version,
    string NodeId,
    string? CorrelationId,
    TimeSpan Timeout);

/// <summary>
/// A connector that cannot be resolved or called; the executor turns it into the node's error
/// flow instead of aborting the run.
/// </summary>
public sealed class ConnectorException : Exception
{
    public ConnectorException(string message) : base(message) { }
}
