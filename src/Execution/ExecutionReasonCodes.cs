/*
 * The fixed string codes the executor reports: evaluation errors, the node budget and sub-ruleset
 * depth limits, connector errors and flags, sub-ruleset errors and hard fails, unknown nodes, and
 * runs that end without an outcome.
 */
namespace Verdict.RuleEngine.Execution;

/// <summary>Stable reason codes surfaced in the execution result and decision description.</summary>
public static class ExecutionReasonCodes
{
    public const string EvaluationError = "EVALUATION_ERROR";
    public const string NodeBudgetExceeded = "NODE_BUDGET_EXCEEDED";
    public const string ConnectorError = "CONNECTOR_ERROR";
    public const string ConnectorFlag = "CONNECTOR_FLAG";
    public const string SubRulesetError = "SUB_RULESET_ERROR";
    public const string SubRulesetHardFail = "SUB_RULESET_HARD_FAIL";
    public const string SubRulesetDepthExceeded = "SUB_RULESET_DEPTH_EXCEEDED";
    public const string UnknownNode = "UNKNOWN_NODE";
    public const string NoOutcome = "NO_OUTCOME";
}
