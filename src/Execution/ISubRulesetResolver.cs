/*
 * Finds the ruleset version that a sub-ruleset reference points to for an execution mode; a null
 * result means there is no match.
 */
using System.Threading;
using System.Threading.Tasks;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Execution;

public interface ISubRulesetResolver
{
    Task<RulesetVersionRecord?> ResolveAsync(RulesetRef @ref, ExecutionMode mode, CancellationToken ct);
}
