// Stand-in for the host's connector definition store (IConnectorDefinitionStore): versions kept in memory.
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.Stubs;

/// <summary>
/// The host hands the engine its connector definitions; this one holds version records in memory.
/// Only the lookup that validation calls is implemented.
/// </summary>
public sealed class InMemoryConnectorDefinitionStore : IConnectorDefinitionStore
{
    private readonly Dictionary<ConnectorRef, ConnectorVersionRecord> _records = [];

    /// <summary>Puts a version in, keyed by its connector id and version.</summary>
    public InMemoryConnectorDefinitionStore Add(ConnectorVersionRecord record)
    {
        _records[new ConnectorRef(record.ConnectorId, record.Version)] = record;
        return this;
    }

    /// <summary>Null when the version is not there, as BuildContextAsync expects.</summary>
    public Task<ConnectorVersionRecord> GetAsync(ConnectorRef @ref, CancellationToken ct)
        => Task.FromResult(_records.GetValueOrDefault(@ref)!);

    public Task<ConnectorVersionRecord?> GetLatestPublishedAsync(string connectorId, CancellationToken ct) => throw new NotSupportedException();

    public Task<ConnectorVersionRecord> SaveDraftAsync(ConnectorDefinition definition, string author, CancellationToken ct) => throw new NotSupportedException();

    public Task<ConnectorVersionRecord> UpdateDraftAsync(string connectorId, int version, ConnectorDefinition definition, string actor, CancellationToken ct) => throw new NotSupportedException();

    public Task DeleteDraftAsync(string connectorId, int version, string actor, CancellationToken ct) => throw new NotSupportedException();

    public Task<ConnectorVersionRecord> TransitionAsync(string connectorId, int version, RulesetState toState, TransitionContext ctx, CancellationToken ct) => throw new NotSupportedException();

    public Task<IReadOnlyList<ConnectorVersionRecord>> ListVersionsAsync(string connectorId, CancellationToken ct) => throw new NotSupportedException();

    public Task<RecordedExchange?> FindRecordedExchangeAsync(ConnectorRef @ref, string operation, string paramHash, CancellationToken ct) => throw new NotSupportedException();

    public Task SaveRecordedExchangeAsync(RecordedExchange exchange, CancellationToken ct) => throw new NotSupportedException();
}
