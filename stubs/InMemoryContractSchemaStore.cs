// Stand-in for the host's contract store (IContractSchemaStore): contracts kept in memory by reference.
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Stubs;

/// <summary>
/// The host hands the engine its contract store; this one keeps contracts in memory, keyed by
/// their id@vN reference.
/// </summary>
public sealed class InMemoryContractSchemaStore : IContractSchemaStore
{
    private readonly Dictionary<ContractRef, ContractSchema> _contracts = [];

    /// <summary>Null when the contract is not there, as the engine expects of a host store.</summary>
    public Task<ContractSchema> GetAsync(ContractRef @ref, CancellationToken ct)
        => Task.FromResult(_contracts.GetValueOrDefault(@ref)!);

    public Task SaveAsync(ContractSchema schema, CancellationToken ct)
    {
        _contracts[schema.Ref] = schema;
        return Task.CompletedTask;
    }
}
