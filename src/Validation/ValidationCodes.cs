/*
 * Defines the fixed string codes reported by ruleset validation, plus a lookup from each code to a
 * short readable description. The codes are compile-time constants, and Descriptions is keyed by
 * those same constants, so changing a value moves its entry with it. Describe returns the text for
 * a known code and "Unknown code." for anything else, while All exposes the whole frozen map for
 * listing.
 */
using System.Collections.Frozen;

namespace Verdict.RuleEngine.Validation;

/// <summary>
/// Stable validation error code registry.
///   RS00x — document shape
///   RS01x — graph structure (references, reachability, cycles, termination)
///   RS02x — contract / symbol resolution
///   RS03x — type system
///   RS04x — connectors
///   RS05x — sub-rulesets
///   RS07x — warnings (portable editor lint)
///   RS9xx — informational
/// </summary>
public static class ValidationCodes
{
    /// <summary>
    /// Reported codes must match these strings exactly; the map compares ordinally, so "rs001" in
    /// lower case would not be found.
    /// </summary>
    public const string InvalidShape = "RS001";
    public const string StartNodeCount = "RS002";
    public const string DuplicateNodeId = "RS003";

    public const string DanglingReference = "RS010";
    public const string UnreachableNode = "RS011";
    public const string Cycle = "RS012";
    public const string PathDoesNotTerminate = "RS013";

    /// <summary>
    /// RS020 covers both contract fields and variables in scope, while RS021 applies only to
    /// entries of start.inputs.
    /// </summary>
    public const string UnknownField = "RS020";
    public const string UnknownStartInput = "RS021";

    /// <summary>
    /// RS036 to RS038 tie a type rule to a specific node property: condition.expr, score.delta and
    /// switch.field.
    /// </summary>
    public const string TypeMismatch = "RS030";
    public const string MembershipRightNotArray = "RS031";
    public const string UnknownFunction = "RS032";
    public const string FunctionArity = "RS033";
    public const string FunctionArgumentType = "RS034";
    public const string InvalidRegex = "RS035";
    public const string ConditionNotBoolean = "RS036";
    public const string ScoreDeltaNotNumeric = "RS037";
    public const string SwitchFieldNotScalar = "RS038";

    /// <summary>
    /// RS047 is shared: its description covers undeclared outputs of sub-rulesets as well as of
    /// connectors.
    /// </summary>
    public const string ConnectorRefUnparsable = "RS040";
    public const string ConnectorNotFound = "RS041";
    public const string ConnectorNotPublished = "RS042";
    public const string ConnectorOperationNotFound = "RS043";
    public const string ConnectorParameterMissing = "RS044";
    public const string ConnectorParameterType = "RS045";
    public const string ConnectorParameterUnknown = "RS046";
    public const string UnknownOutputField = "RS047";

    /// <summary>
    /// Sub-ruleset codes mirror the connector codes for reference parsing, lookup and publication,
    /// so RS050 to RS052 pair with RS040 to RS042.
    /// </summary>
    public const string SubRulesetRefUnparsable = "RS050";
    public const string SubRulesetNotFound = "RS051";
    public const string SubRulesetNotPublished = "RS052";
    public const string SubRulesetDepthExceeded = "RS053";
    public const string SubRulesetRecursion = "RS054";
    public const string SubRulesetInputType = "RS055";

    /// <summary>
    /// RS078 flags deprecated versions of both connectors and sub-rulesets, which fits IsExecutable
    /// still allowing pinned Deprecated versions in Production.
    /// </summary>
    public const string UnusedVariable = "RS070";
    public const string UnreachableSwitchCase = "RS071";
    public const string HardOnNonFail = "RS072";
    public const string CoercibleComparison = "RS073";
    public const string OnErrorUnused = "RS074";
    public const string ScopeShadowing = "RS075";
    public const string TemplatePlaceholderInvalid = "RS076";
    public const string LiteralNotAllowed = "RS077";
    public const string DeprecatedReference = "RS078";
    public const string FieldNotDeclaredAsInput = "RS079";

    /// <summary>
    /// Per its description, RS900 signals that referential checks were skipped because no resolver
    /// context was available, not that any check failed.
    /// </summary>
    public const string ReferentialChecksSkipped = "RS900";

    /// <summary>
    /// Returns the frozen map itself, typed as IReadOnlyDictionary, so callers can enumerate every
    /// code and its text but cannot change them.
    /// </summary>
    public static IReadOnlyDictionary<string, string> All => Descriptions;

    /// <summary>
    /// Uses TryGetValue, so an unrecognized code falls back to the text instead of throwing; for
    /// example Describe("RS999") returns "Unknown code.".
    /// </summary>
    public static string Describe(string code) => Descriptions.TryGetValue(code, out string? d) ? d : "Unknown code.";

    /// <summary>
    /// Built once during type initialization from a temporary dictionary in which each constant is
    /// keyed once; the frozen copy is optimized for reads and cannot be modified. A code added
    /// above without an entry here is reported by Describe as unknown.
    /// </summary>
    private static readonly System.Collections.Frozen.FrozenDictionary<string, string> Descriptions =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [InvalidShape] = "Document shape problem (empty id, unparsable contract reference).",
            [StartNodeCount] = "Not exactly one start node.",
            [DuplicateNodeId] = "Duplicate node id.",
            [DanglingReference] = "Edge references a node that does not exist.",
            [UnreachableNode] = "Node is not reachable from start.",
            [Cycle] = "Graph contains a cycle.",
            [PathDoesNotTerminate] = "Path ends in a node that is not an outcome.",
            [UnknownField] = "Field or variable does not exist in the contract or in scope.",
            [UnknownStartInput] = "start.inputs entry matches no contract field.",
            [TypeMismatch] = "Operator applied to incompatible operand types.",
            [MembershipRightNotArray] = "Right operand of in/not_in must be an array.",
            [UnknownFunction] = "Unknown function.",
            [FunctionArity] = "Wrong number of function arguments.",
            [FunctionArgumentType] = "Function argument has an incompatible type.",
            [InvalidRegex] = "Regex pattern does not compile.",
            [ConditionNotBoolean] = "condition.expr is not boolean.",
            [ScoreDeltaNotNumeric] = "score.delta is not numeric.",
            [SwitchFieldNotScalar] = "switch.field is not a scalar.",
            [ConnectorRefUnparsable] = "connectorRef is not of the form id@vN.",
            [ConnectorNotFound] = "Connector version does not exist.",
            [ConnectorNotPublished] = "Connector version is not published.",
            [ConnectorOperationNotFound] = "Operation does not exist on the connector.",
            [ConnectorParameterMissing] = "Required connector parameter is not mapped.",
            [ConnectorParameterType] = "Mapped connector parameter has an incompatible type.",
            [ConnectorParameterUnknown] = "inputMap maps an undeclared parameter.",
            [UnknownOutputField] = "Reference to an undeclared connector / sub-ruleset output.",
            [SubRulesetRefUnparsable] = "rulesetRef is not of the form id@vN.",
            [SubRulesetNotFound] = "Sub-ruleset version does not exist.",
            [SubRulesetNotPublished] = "Sub-ruleset version is not published.",
            [SubRulesetDepthExceeded] = "Composition depth exceeds MaxSubRulesetDepth.",
            [SubRulesetRecursion] = "Sub-ruleset composition is recursive.",
            [SubRulesetInputType] = "Sub-ruleset input mapping does not match the target contract.",
            [UnusedVariable] = "setVariable is never referenced.",
            [UnreachableSwitchCase] = "switch case can never match.",
            [HardOnNonFail] = "hard=true on a non-FAIL outcome has no effect.",
            [CoercibleComparison] = "Comparison relies on a runtime coercion.",
            [OnErrorUnused] = "onError is never taken for the configured onErrorBehavior.",
            [ScopeShadowing] = "outputAs / variable name shadows a contract root.",
            [TemplatePlaceholderInvalid] = "reasonText placeholder is invalid.",
            [LiteralNotAllowed] = "Literal is not among the field's allowed values.",
            [DeprecatedReference] = "Referenced connector / sub-ruleset version is deprecated.",
            [FieldNotDeclaredAsInput] = "Field is used but not declared in start.inputs.",
            [ReferentialChecksSkipped] = "Referential checks were skipped (no resolver context).",
        }.ToFrozenDictionary(StringComparer.Ordinal);
}
