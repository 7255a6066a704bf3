using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Execution;

/// <summary>Default resolver: loads no sub-ruleset, so a subruleset condition then
/// fails resolution.</summary>
public sealed class NullSubRulesetResolver : ISubRulesetResolver
{
    /// <summary>
    /// The type holds no state, so one shared instance serves every caller.
    /// </summary>
    public static readonly NullSubRulesetResolver Instance = new();

    /// <summary>
    /// Always yields null and never throws, leaving callers to treat the sub-ruleset as unresolved.
    /// </summary>
    public Task<RulesetVersionRecord?> ResolveAsync(RulesetRef @ref, ExecutionMode mode, CancellationToken ct)
        => Task.FromResult<RulesetVersionRecord?>(null);
}
