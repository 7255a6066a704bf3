/*
 * Bundles what one ruleset run needs: the document, version, input JSON and mode, plus optional
 * correlation, redaction, sub-ruleset lookup, contract data and snapshot capture.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Execution;

/// <summary>
/// Reusable definition for executing a ruleset against supplied input values.
/// </summary>
public sealed record ExecutionPlan
{
    /// <summary>
    /// Defaults Redaction and SubRulesets so they are never left null when an object initializer
    /// omits them; an initializer that does set them overrides these values.
    /// </summary>
    public ExecutionPlan()
    {
        Redaction = RedactionProfile.Empty;
        SubRulesets = NullSubRulesetResolver.Instance;
    }

    public required RulesetDocument Document { get; init; }

    public required int Version { get; init; }

    public required JsonObject Input { get; init; }

    public required ExecutionMode Mode { get; init; }

    public string? CorrelationId { get; init; }

    public RedactionProfile Redaction { get; init; }

    public ISubRulesetResolver SubRulesets { get; init; }

    public ContractSchema? Contract { get; init; }

    public IContractSchemaStore? Contracts { get; init; }

    public bool CaptureSnapshots { get; init; } = false;
}
