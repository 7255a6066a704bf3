/*
 * The engine's entry points: running a ruleset request, and validating a ruleset document against
 * a contract schema to produce a findings report. Validation is offered both awaitable and
 * synchronous over the same document and contract pair.
 */
using System.Threading;
using System.Threading.Tasks;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Abstractions;
public interface IRuleEngine
{
    Task<RulesetExecutionResult> ExecuteAsync(RulesetExecutionRequest request, CancellationToken ct = default);
    Task<ValidationReport> ValidateAsync(RulesetDocument document, ContractSchema contract, CancellationToken ct = default);
    ValidationReport Validate(RulesetDocument document, ContractSchema contract);
}
