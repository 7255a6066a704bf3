/*
 * Stores ruleset versions and their lifecycle. Drafts are created, updated or deleted by ruleset
 * id and version number, and versions move between RulesetState values through TransitionAsync
 * with a TransitionContext. Lookups pick a version with a VersionSelector. Test runs and execution
 * traces are saved through the same store.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.Abstractions;

public interface IRulesetStore
{
    Task<RulesetVersionRecord> GetAsync(string rulesetId, VersionSelector v, CancellationToken ct);
    Task<RulesetVersionRecord> SaveDraftAsync(RulesetDocument doc, string author, CancellationToken ct);
    Task<RulesetVersionRecord> TransitionAsync(string rulesetId, int version, RulesetState toState, TransitionContext ctx, CancellationToken ct);
    /// <summary>
    /// Starts a new draft seeded from an existing version and records its author and change notes.
    /// </summary>
    Task<RulesetVersionRecord> CreateDraftFromVersionAsync(string rulesetId, int sourceVersion, string author, string changeNotes, CancellationToken ct);
    Task<RulesetVersionRecord> UpdateDraftAsync(string rulesetId, int version, RulesetDocument doc, string actor, string changeNotes, CancellationToken ct);
    Task DeleteDraftAsync(string rulesetId, int version, string actor, CancellationToken ct);
    Task<IReadOnlyList<RulesetVersionRecord>> ListVersionsAsync(string rulesetId, CancellationToken ct);
    Task SaveTestRunAsync(RulesetTestRun run, CancellationToken ct);
    Task SaveExecutionTraceAsync(PersistedTrace trace, CancellationToken ct);
}
