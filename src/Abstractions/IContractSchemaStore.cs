/*
 * Stores and fetches contract schemas by reference; implementations decide storage and what an
 * unknown reference does.
 */
using System.Threading;
using System.Threading.Tasks;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Abstractions;

public interface IContractSchemaStore
{
    Task<ContractSchema> GetAsync(ContractRef @ref, CancellationToken ct);
    Task SaveAsync(ContractSchema schema, CancellationToken ct);
}
