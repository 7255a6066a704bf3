// Stand-in for the host's ruleset store (IRulesetStore): versions, traces and test runs kept in memory.
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.Stubs;

/// <summary>
/// The library is handed its ruleset store by the host; this one holds records in memory so the
/// engine can run without one. Only the members the engine calls are implemented.
/// </summary>
public sealed class InMemoryRulesetStore : IRulesetStore
{
    private readonly List<RulesetVersionRecord> _versions = [];

    /// <summary>Traces saved by production runs, in save order.</summary>
    public List<PersistedTrace> Traces { get; } = [];

    /// <summary>Test runs saved by sandbox runs, in save order.</summary>
    public List<RulesetTestRun> TestRuns { get; } = [];

    /// <summary>Puts a version in; a later record with the same id and version replaces the earlier one.</summary>
    public InMemoryRulesetStore Add(RulesetVersionRecord record)
    {
        _versions.RemoveAll(r => r.RulesetId == record.RulesetId && r.Version == record.Version);
        _versions.Add(record);
        return this;
    }

    /// <summary>Null when nothing matches, as the engine expects of a host store.</summary>
    public Task<RulesetVersionRecord> GetAsync(string rulesetId, VersionSelector v, CancellationToken ct)
    {
        var candidates = _versions.Where(r => string.Equals(r.RulesetId, rulesetId, StringComparison.Ordinal));
        var found = v switch
        {
            VersionSelector.Pinned p => candidates.FirstOrDefault(r => r.Version == p.Version),
            _ => candidates.Where(r => r.State == RulesetState.Published).MaxBy(r => r.Version),
        };
        return Task.FromResult(found!);
    }

    public Task SaveExecutionTraceAsync(PersistedTrace trace, CancellationToken ct)
    {
        Traces.Add(trace);
        return Task.CompletedTask;
    }

    public Task SaveTestRunAsync(RulesetTestRun run, CancellationToken ct)
    {
        TestRuns.Add(run);
        return Task.CompletedTask;
    }

    public Task<RulesetVersionRecord> SaveDraftAsync(Dsl.RulesetDocument doc, string author, CancellationToken ct) => throw new NotSupportedException();

    public Task<RulesetVersionRecord> TransitionAsync(string rulesetId, int version, RulesetState toState, TransitionContext ctx, CancellationToken ct) => throw new NotSupportedException();

    public Task<RulesetVersionRecord> CreateDraftFromVersionAsync(string rulesetId, int sourceVersion, string author, string changeNotes, CancellationToken ct) => throw new NotSupportedException();

    public Task<RulesetVersionRecord> UpdateDraftAsync(string rulesetId, int version, Dsl.RulesetDocument doc, string actor, string changeNotes, CancellationToken ct) => throw new NotSupportedException();

    public Task DeleteDraftAsync(string rulesetId, int version, string actor, CancellationToken ct) => throw new NotSupportedException();

    public Task<IReadOnlyList<RulesetVersionRecord>> ListVersionsAsync(string rulesetId, CancellationToken ct) => throw new NotSupportedException();
}
