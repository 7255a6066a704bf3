/*
 * Holds the rule engine's settings with their defaults, and Validate checks their ranges, throwing
 * on the first value that fails.
 */
using System;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>
/// Settings for `AddRuleEngine(options => …)`.
/// </summary>
public sealed class RuleEngineOptions
{
    /// <summary>
    /// The deepest chain of sub-rulesets allowed. Default 3.
    /// </summary>
    public int MaxSubRulesetDepth { get; set; } = 3;

    public TimeSpan DefaultConnectorTimeout { get; set; } = TimeSpan.FromSeconds(5);

    public TimeSpan MaxConnectorTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>When true, enforces "publishing needs another person". Default true.</summary>
    public bool RequireFourEyesPublish { get; set; } = true;

    public int NodeBudget { get; set; } = 500;

    public bool PersistProductionTraces { get; set; } = true;

    public bool PersistSandboxTestRuns { get; set; } = true;

    public RedactionProfile DefaultRedaction { get; set; } = RedactionProfile.Empty;

    /// <summary>
    /// The checks run in order and stop at the first failure; no value is clamped or corrected.
    /// </summary>
    public void Validate()
    {
        ArgumentOutOfRangeException.ThrowIfNegative(MaxSubRulesetDepth);
        // The budget must be at least 1, while a MaxSubRulesetDepth of 0 passes the check above.
        ArgumentOutOfRangeException.ThrowIfLessThan(NodeBudget, 1);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(DefaultConnectorTimeout, TimeSpan.Zero);
        // Equal timeouts pass; for example, a 5 second default with a 3 second maximum throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(MaxConnectorTimeout, DefaultConnectorTimeout);
        ArgumentNullException.ThrowIfNull(DefaultRedaction);
    }
}
