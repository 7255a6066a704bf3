/*
 * Statically checks a ruleset document against a contract schema and returns every problem as a
 * finding in a report instead of throwing. ValidateAsync first builds a ValidationContext by
 * walking connector and sub-ruleset references breadth-first through the stores, then calls
 * Validate. Validate alone falls back to the local context. Each Validate call creates a Run that
 * owns the per-call state and performs checks in a fixed order: shape, graph analysis, per-node
 * scope and type checks, start inputs, unused variables, and finally composition. During the node
 * checks a ScopeState flows from node to node, and ScopeResolver answers the TypeChecker's path
 * lookups from that state.
 */
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Execution.Expressions;
using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.Validation;

/// <summary>
/// Statically validates a ruleset document against its contract. Cross-document checks run
/// only with a context loaded from the stores; otherwise an RS900 warning is reported.
/// </summary>
public sealed class RulesetValidator
{
    /// <summary>
    /// Built once per validator from the optional function registry and shared by every Run, which
    /// reaches it through its owner reference.
    /// </summary>
    private readonly TypeChecker _typeChecker;
    /// <summary>
    /// Only MaxSubRulesetDepth is read here; it bounds both the context walk in ValidateAsync and
    /// the depth check in CheckComposition.
    /// </summary>
    private readonly RuleEngineOptions _options;

    public RulesetValidator(FunctionRegistry? functions = null, RuleEngineOptions? options = null)
    {
        _typeChecker = new TypeChecker(functions);
        // A null options argument gets the default options, so the depth limit is never missing.
        _options = options ?? new RuleEngineOptions();
    }

    /// <summary>
    /// Validates statically. Connector and sub-ruleset references are checked only when
    /// <paramref name="context"/> was built by
    /// <see cref="BuildContextAsync(RulesetDocument, IConnectorDefinitionStore, IRulesetStore, IContractSchemaStore, int, CancellationToken)"/>;
    /// otherwise they are reported as RS900 warnings rather than silently passing.
    /// </summary>
    public ValidationReport Validate(RulesetDocument document, ContractSchema contract, ValidationContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(contract);
        // Whether connector and sub-ruleset references are resolved depends entirely on the
        // context's ReferentialChecks flag, which Run tests in several places.
        context ??= ValidationContext.Local;

        // The list is filled in place by Run and then wrapped; a fresh Run per call keeps its
        // used-field and referenced-variable sets from leaking between validations.
        var findings = new List<ValidationFinding>();
        new Run(this, document, contract, context, findings).Execute();

        return new ValidationReport(findings);
    }

    /// <summary>
    /// Loads the context with the configured depth limit and then runs the same synchronous
    /// validation; null checks on the stores happen inside BuildContextAsync.
    /// </summary>
    public async Task<ValidationReport> ValidateAsync(
        RulesetDocument document,
        ContractSchema contract,
        IConnectorDefinitionStore connectors,
        IRulesetStore rulesets,
        IContractSchemaStore contracts,
        CancellationToken ct)
    {
        var ctx = await BuildContextAsync(document, connectors, rulesets, contracts,
            _options.MaxSubRulesetDepth, ct).ConfigureAwait(false);
        return Validate(document, contract, ctx);
    }

    /// <summary>
    /// Collects connector records, sub-ruleset records and the contracts of those sub-rulesets into
    /// three maps. A store that returns null leaves no entry, which later surfaces as a not-found
    /// finding. References that do not parse are skipped here and reported during validation.
    /// </summary>
    public static async Task<ValidationContext> BuildContextAsync(
        RulesetDocument document,
        IConnectorDefinitionStore connectors,
        IRulesetStore rulesets,
        IContractSchemaStore contracts,
        int maxDepth,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(connectors);
        ArgumentNullException.ThrowIfNull(rulesets);
        ArgumentNullException.ThrowIfNull(contracts);

        var connectorMap = new Dictionary<ConnectorRef, ConnectorVersionRecord>();
        var rulesetMap = new Dictionary<RulesetRef, RulesetVersionRecord>();
        var contractMap = new Dictionary<ContractRef, ContractSchema>();

        // Breadth-first over the whole referenced tree so composition findings are complete.
        var queue = new Queue<(RulesetDocument Doc, int Level)>();
        queue.Enqueue((document, 0));
        // Stops each sub-ruleset reference from being fetched or walked twice, which also ends the
        // loop on cyclic compositions; the root document's own id is not added, so a
        // self-reference loads the stored copy once.
        var seen = new HashSet<RulesetRef>();

        while (queue.Count > 0)
        {
            var (doc, level) = queue.Dequeue();
            foreach (var node in doc.Nodes)
            {
                // Checked per node so a long document can be cancelled between store calls.
                ct.ThrowIfCancellationRequested();
                switch (node)
                {
                    // Each distinct connector ref is fetched until a record is found; a ref whose
                    // lookup returned null is not cached and is fetched again if another node uses
                    // it.
                    case ConnectorCheckNode cc when ConnectorRef.TryParse(cc.ConnectorRef, out var cref)
                                                    && !connectorMap.ContainsKey(cref):
                    {
                        var rec = await connectors.GetAsync(cref, ct).ConfigureAwait(false);
                        if (rec is not null) connectorMap[cref] = rec;
                        break;
                    }
                    // seen.Add returns false for a ref already handled, so a repeated reference
                    // matches no case and does nothing.
                    case SubRulesetNode sr when RulesetRef.TryParse(sr.RulesetRef, out var rref)
                                                && seen.Add(rref):
                    {
                        var rec = await rulesets.GetAsync(rref.Id, VersionSelector.Pin(rref.Version), ct)
                                                .ConfigureAwait(false);
                        // An unknown sub-ruleset is neither recorded nor walked, so its own
                        // references are never loaded.
                        if (rec is null) break;
                        rulesetMap[rref] = rec;
                        // Loads the sub-ruleset's contract once per distinct contract ref; the
                        // parent document's contract is not loaded here because Validate receives
                        // it directly.
                        if (ContractRef.TryParse(rec.Document.ContractVersion, out var contractRef)
                            && !contractMap.ContainsKey(contractRef)
                            && await contracts.GetAsync(contractRef, ct).ConfigureAwait(false) is { } schema)
                            contractMap[contractRef] = schema;
                        // This enqueues a child only while level <= maxDepth. With maxDepth 2,
                        // documents at levels 0 through 3 are scanned, so sub-ruleset records up
                        // to level 4 are fetched.
                        if (level + 1 <= maxDepth + 1)
                            queue.Enqueue((rec.Document, level + 1));
                        break;
                    }
                }
            }
        }

        return new ValidationContext { Connectors = connectorMap, SubRulesets = rulesetMap, Contracts = contractMap };
    }

    /// <summary>
    /// What a node may read.
    /// </summary>
    private sealed class ScopeState
    {
        /// <summary>Concrete paths: contract fields, <c>headers.x</c>, <c>vars.y</c>, declared output paths.</summary>
        public Dictionary<string, StaticType> Paths { get; } =
            new(StringComparer.Ordinal);
        /// <summary>Output roots whose definition is known; reading an undeclared output under them is an error.</summary>
        public HashSet<string> Roots { get; } = new(StringComparer.Ordinal);
        /// <summary>Output roots whose definition is unknown (unvalidated connector op, dynamic output) — reads resolve to unknown.</summary>
        public HashSet<string> OpenRoots { get; } = new(StringComparer.Ordinal);
        /// <summary>Variables written on ALL paths reaching the node (intersection at joins).</summary>
        public HashSet<string> Vars { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Copies into a new dictionary and new sets, so a node's exit scope can be extended
        /// without changing its entry or a predecessor's stored exit.
        /// </summary>
        public ScopeState Clone()
        {
            var c = new ScopeState();
            foreach (var kv in Paths) c.Paths[kv.Key] = kv.Value;
            c.Roots.UnionWith(Roots);
            c.OpenRoots.UnionWith(OpenRoots);
            c.Vars.UnionWith(Vars);
            return c;
        }

        /// <summary>
        /// Keeps only what holds on both incoming paths. Paths take a's type when the key exists in
        /// both. Example: if branch A sets x and runs a connector as "out" while branch B only sets
        /// x, the join sees vars {x} and no "out" root, so "out.status" there falls through to the
        /// contract lookup.
        /// </summary>
        public static ScopeState Intersect(ScopeState a, ScopeState b)
        {
            var c = new ScopeState();
            foreach (var kv in a.Paths)
                if (b.Paths.ContainsKey(kv.Key))
                    c.Paths[kv.Key] = kv.Value;
            c.Roots.UnionWith(a.Roots.Intersect(b.Roots, StringComparer.Ordinal));
            c.OpenRoots.UnionWith(a.OpenRoots.Intersect(b.OpenRoots, StringComparer.Ordinal));
            c.Vars.UnionWith(a.Vars.Intersect(b.Vars, StringComparer.Ordinal));
            return c;
        }
    }

    /// <summary>
    /// The type scope given to the TypeChecker. It resolves a path in this order: vars,
    /// accumulators, known output roots, open output roots, exact contract fields, then contract
    /// object nodes. It also records each exact contract field it resolves into the Run's shared
    /// used-field set.
    /// </summary>
    private sealed class ScopeResolver : ITypeScope
    {
        private readonly ContractSchema _contract;
        private readonly ScopeState _state;
        private readonly HashSet<string> _usedContractFields;

        public ScopeResolver(ContractSchema contract, ScopeState state, HashSet<string> usedContractFields)
        {
            _contract = contract;
            _state = state;
            _usedContractFields = usedContractFields;
        }

        public TypeResolution Resolve(string path)
        {
            // An empty path can match nothing, so it is rejected before splitting.
            if (string.IsNullOrEmpty(path))
                return TypeResolution.Fail(ValidationCodes.UnknownField, "Empty field path.");

            // head is the segment before the first dot; for "vars.total.net" it is "vars", and for
            // "amount" it is the whole path.
            var dot = path.IndexOf('.', StringComparison.Ordinal);
            var head = dot < 0 ? path : path[..dot];

            if (string.Equals(head, EvaluationScope.VarsPrefix, StringComparison.Ordinal))
            {
                if (dot < 0)
                    return TypeResolution.Fail(ValidationCodes.UnknownField, "'vars' must be followed by a variable name.");
                var rest = path[(dot + 1)..];
                // Only the first segment after "vars." names the variable; "vars.total.net" checks
                // "total".
                var varName = rest.Split('.')[0];
                if (!_state.Vars.Contains(varName))
                    return TypeResolution.Fail(ValidationCodes.UnknownField,
                        $"Variable '{varName}' is not defined on every path reaching this node.");
                // A known type is returned only for the exact "vars.name" path, because only the
                // variable's own type is tracked; deeper paths such as "vars.total.net" resolve to
                // unknown.
                return TypeResolution.Ok(_state.Paths.TryGetValue($"vars.{varName}", out var vt) && rest == varName
                    ? vt : StaticType.Unknown);
            }

            // Every accumulators path is typed as number, whether or not any score node writes
            // that accumulator.
            if (string.Equals(head, EvaluationScope.AccumulatorsPrefix, StringComparison.Ordinal))
                return TypeResolution.Ok(StaticType.Known(RuleValueType.Number));

            // Output roots are tested before the contract, so an output named like a contract root
            // hides those fields; CheckShadowing warns about this. Example: a declared "out.score"
            // gets its type, bare "out" is an object, and "out.foo" is an error.
            if (_state.Roots.Contains(head))
            {
                if (_state.Paths.TryGetValue(path, out var t))
                    return TypeResolution.Ok(t);
                if (dot < 0)
                    return TypeResolution.Ok(StaticType.Known(RuleValueType.Object)); // whole connector output
                return TypeResolution.Fail(ValidationCodes.UnknownOutputField,
                    $"'{path}' is not a declared output of '{head}'.");
            }

            // An output whose shape could not be determined accepts any subpath as unknown, so no
            // errors are raised for it.
            if (_state.OpenRoots.Contains(head))
                return TypeResolution.Ok(StaticType.Unknown);

            // Only exact field hits are recorded as used; object-node hits below are not, so they
            // never trigger the start.inputs coverage warning.
            if (_contract.TryGetField(path, out var field))
            {
                _usedContractFields.Add(path);
                return TypeResolution.Ok(StaticType.Of(field.Type, field.Nullable, field.AllowedValues));
            }

            // Object node of the contract (strict input matching addresses these).
            if (_contract.Fields.Keys.Any(k => k.StartsWith(path + ".", StringComparison.Ordinal)))
                return TypeResolution.Ok(StaticType.Known(RuleValueType.Object));

            return TypeResolution.Fail(ValidationCodes.UnknownField,
                $"Field '{path}' does not exist in contract {_contract.Ref}.");
        }
    }

    /// <summary>
    /// Holds the state of one validation call: the document, contract, context, shared findings
    /// list and the two sets that link later checks to earlier ones.
    /// </summary>
    private sealed class Run
    {
        private readonly RulesetValidator _owner;
        private readonly RulesetDocument _doc;
        private readonly ContractSchema _contract;
        private readonly ValidationContext _ctx;
        private readonly List<ValidationFinding> _findings;

        /// <summary>
        /// Filled by ScopeResolver during node checks and read by CheckStartInputs, so that check
        /// must run after the flow or isolated analysis.
        /// </summary>
        private readonly HashSet<string> _usedContractFields = new(StringComparer.Ordinal);
        /// <summary>
        /// Filled by a syntactic scan of all nodes and read only by CheckUnusedVariables,
        /// independently of flow order.
        /// </summary>
        private readonly HashSet<string> _referencedVars = new(StringComparer.Ordinal);

        public Run(RulesetValidator owner, RulesetDocument doc, ContractSchema contract,
                   ValidationContext ctx, List<ValidationFinding> findings)
        {
            _owner = owner;
            _doc = doc;
            _contract = contract;
            _ctx = ctx;
            _findings = findings;
        }

        public void Execute()
        {
            // Shape errors are recorded but do not stop validation; every later check still runs
            // on the same document.
            CheckShape();
            // The graph analyzer appends its own findings to the same list and supplies the start
            // node, predecessors and topological order used below.
            var analysis = GraphAnalyzer.Analyze(_doc, _findings);

            if (!_ctx.ReferentialChecks)
                Add(ValidationCodes.ReferentialChecksSkipped, ValidationSeverity.Warning, null,
                    "Connector and sub-ruleset referential checks were skipped; use ValidateAsync for a full validation.");

            CollectVariableReferences();

            // Precise per-path scopes need a sound graph with a start node; otherwise every node
            // is checked against one permissive scope.
            if (analysis.IsStructurallySound && analysis.Start is not null)
                FlowAnalysis(analysis);
            else
                IsolatedAnalysis();

            // Runs after node analysis because it reads the contract fields that analysis recorded
            // as used; a null start skips it.
            CheckStartInputs(analysis.Start);
            CheckUnusedVariables();

            // The stack starts with the root id so that a chain leading back to the root is
            // recognised as a cycle.
            if (_ctx.ReferentialChecks)
                CheckComposition(_doc, 0, [_doc.RulesetId], null);
        }

        /// <summary>
        /// Each condition is checked independently, so a document can collect several shape errors
        /// at once.
        /// </summary>
        private void CheckShape()
        {
            if (string.IsNullOrWhiteSpace(_doc.RulesetId))
                Add(ValidationCodes.InvalidShape, ValidationSeverity.Error, null, "rulesetId must not be empty.");
            if (string.IsNullOrWhiteSpace(_doc.Name))
                Add(ValidationCodes.InvalidShape, ValidationSeverity.Error, null, "name must not be empty.");
            // contractVersion must both parse and name the same contract that was passed in; a
            // parse failure skips the equality test.
            if (!ContractRef.TryParse(_doc.ContractVersion, out var cref))
                Add(ValidationCodes.InvalidShape, ValidationSeverity.Error, null,
                    $"contractVersion '{_doc.ContractVersion}' is not of the form id@vN.");
            else if (cref != _contract.Ref)
                Add(ValidationCodes.InvalidShape, ValidationSeverity.Error, null,
                    $"Document references contract {cref} but is being validated against {_contract.Ref}.");
            if (_doc.Nodes.Count == 0)
                Add(ValidationCodes.InvalidShape, ValidationSeverity.Error, null, "nodes must not be empty.");
        }

        /// <summary>
        /// Walks nodes in topological order so every predecessor's exit scope exists before a node
        /// is checked. The entry scope is the intersection of all predecessor exits, and a node
        /// without any, such as the start, begins empty. Example: with predecessors A and B, A's
        /// exit is cloned and then intersected with B's.
        /// </summary>
        private void FlowAnalysis(GraphAnalysis analysis)
        {
            var exits = new Dictionary<string, ScopeState>(StringComparer.Ordinal);
            foreach (var node in analysis.TopologicalOrder)
            {
                ScopeState? entry = null;
                foreach (var pred in analysis.Predecessors[node.Id])
                {
                    // A predecessor with no recorded exit is ignored rather than treated as empty,
                    // so it does not narrow the entry scope.
                    if (!exits.TryGetValue(pred, out var exit)) continue;
                    // The first exit is cloned so the stored exit of that predecessor is never the
                    // object later intersected or handed on.
                    entry = entry is null ? exit.Clone() : ScopeState.Intersect(entry, exit);
                }
                entry ??= new ScopeState();

                exits[node.Id] = ValidateNode(node, entry);
            }
        }

        /// <summary>
        /// Without a usable order, every connector and sub-ruleset output is treated as an open
        /// root and every set variable as defined. Reads of those then resolve to unknown, while
        /// contract field reads are still checked. Each node gets its own copy, and the returned
        /// exits are discarded.
        /// </summary>
        private void IsolatedAnalysis()
        {
            var open = new ScopeState();
            foreach (var node in _doc.Nodes)
            {
                switch (node)
                {
                    case ConnectorCheckNode cc: open.OpenRoots.Add(cc.OutputAs); break;
                    case SubRulesetNode sr: open.OpenRoots.Add(sr.OutputAs); break;
                    case SetVariableNode sv: open.Vars.Add(sv.Name); break;
                }
            }
            foreach (var node in _doc.Nodes)
                ValidateNode(node, open.Clone());
        }

        /// <returns>The node's exit scope.</returns>
        private ScopeState ValidateNode(RuleNode node, ScopeState entry)
        {
            // The resolver reads the entry scope while writes go to a separate clone, so a node
            // cannot read what it defines itself; a setVariable reading its own vars path fails
            // unless an earlier node set it.
            var scope = new ScopeResolver(_contract, entry, _usedContractFields);
            var exit = entry.Clone();

            switch (node)
            {
                case StartNode:
                    break;

                case ConditionNode c:
                {
                    // Type errors inside the expression are reported by the checker itself; the
                    // bool check applies only when the resulting type is known.
                    var t = _owner._typeChecker.Check(c.Expr, scope, c.Id, _findings);
                    if (t.IsKnown && t.Type.GetValueOrDefault() != RuleValueType.Bool)
                        Add(ValidationCodes.ConditionNotBoolean, ValidationSeverity.Error, c.Id,
                            $"condition.expr evaluates to {t.Describe()} but must be bool.");
                    break;
                }

                case SwitchNode s:
                {
                    // Wrapping the field as an operand reuses the same path resolution and
                    // used-field tracking as expressions.
                    var ft = _owner._typeChecker.Check(new FieldOperand(s.Field), scope, s.Id, _findings);
                    if (ft.IsKnown && ft.Type is RuleValueType.Array or RuleValueType.Object)
                        Add(ValidationCodes.SwitchFieldNotScalar, ValidationSeverity.Error, s.Id,
                            $"switch.field '{s.Field}' is {ft.Describe()}; a scalar is required.");
                    if (s.Cases.Count == 0)
                        Add(ValidationCodes.UnreachableSwitchCase, ValidationSeverity.Warning, s.Id,
                            "switch has no cases; only default is reachable.");
                    // Allowed values come from the resolved field type; each case key is compared
                    // by exact equality, so with allowed A and B a case "C" is flagged.
                    if (ft.AllowedValues is not null)
                        foreach (var key in s.Cases.Keys)
                            if (Array.IndexOf(ft.AllowedValues, key) < 0)
                                Add(ValidationCodes.UnreachableSwitchCase, ValidationSeverity.Warning, s.Id,
                                    $"Case '{key}' can never match: '{s.Field}' only allows {string.Join(", ", ft.AllowedValues)}.");
                    break;
                }

                case SetVariableNode sv:
                {
                    // The expression is checked and the variable added to the exit even when the
                    // name fails the identifier rule, so later reads of it still resolve.
                    var vt = _owner._typeChecker.Check(sv.Expr, scope, sv.Id, _findings);
                    if (string.IsNullOrWhiteSpace(sv.Name) || sv.Name.Contains('.', StringComparison.Ordinal))
                        Add(ValidationCodes.InvalidShape, ValidationSeverity.Error, sv.Id,
                            "setVariable.name must be a non-empty identifier without dots.");
                    CheckShadowing(sv.Name, sv.Id, "variable");
                    exit.Vars.Add(sv.Name);
                    // Stores the value's type for exact "vars.name" reads; a later set of the same
                    // name on the path overwrites it.
                    exit.Paths[$"vars.{sv.Name}"] = vt;
                    break;
                }

                case ScoreNode sn:
                {
                    var dt = _owner._typeChecker.Check(sn.Delta, scope, sn.Id, _findings);
                    // As with conditions, an unknown delta type is accepted.
                    if (dt.IsKnown && dt.Type.GetValueOrDefault() != RuleValueType.Number)
                        Add(ValidationCodes.ScoreDeltaNotNumeric, ValidationSeverity.Error, sn.Id,
                            $"score.delta evaluates to {dt.Describe()} but must be number.");
                    // Accumulators are read through the scope directly ("accumulators" root),
                    // not shadowed as flow state.
                    if (string.IsNullOrWhiteSpace(sn.Accumulator))
                        Add(ValidationCodes.InvalidShape, ValidationSeverity.Error, sn.Id,
                            "score.accumulator must not be empty.");
                    break;
                }

                case ConnectorCheckNode cc:
                    ValidateConnectorCheck(cc, scope, exit);
                    break;

                case SubRulesetNode sr:
                    ValidateSubRuleset(sr, scope, exit);
                    break;

                case RouteHintNode rh:
                    if (string.IsNullOrWhiteSpace(rh.Hint))
                        Add(ValidationCodes.InvalidShape, ValidationSeverity.Error, rh.Id,
                            "routeHint.hint must not be empty.");
                    break;

                case OutcomeNode on:
                {
                    // hard=true counts only on a fail outcome, so on any other outcome it is
                    // reported as having no effect.
                    if (on.Hard && on.Outcome != OutcomeKind.Fail)
                        Add(ValidationCodes.HardOnNonFail, ValidationSeverity.Warning, on.Id,
                            $"hard=true has no effect on a {OutcomeKindJsonConverter.Instance.ToToken(on.Outcome)} outcome.");
                    if (string.IsNullOrWhiteSpace(on.ReasonCode))
                        Add(ValidationCodes.InvalidShape, ValidationSeverity.Error, on.Id,
                            "outcome.reasonCode must not be empty.");
                    // Placeholders are resolved against the node's entry scope, so they can read
                    // only what is defined on every path to this outcome.
                    CheckTemplate(on.ReasonText, on.Id, scope);
                    break;
                }
            }

            return exit;
        }

        /// <summary>
        /// The output root stays open, with any subpath unknown, when the ref does not parse,
        /// referential checks are off, the connector is missing or the operation is missing. Only
        /// when the operation is found are its outputs declared with types. Deprecated or
        /// unpublished connectors are reported but still checked in full.
        /// </summary>
        private void ValidateConnectorCheck(ConnectorCheckNode cc, ScopeResolver scope, ScopeState exit)
        {
            CheckShadowing(cc.OutputAs, cc.Id, "outputAs");
            if (string.IsNullOrWhiteSpace(cc.OutputAs) || cc.OutputAs.Contains('.', StringComparison.Ordinal))
                Add(ValidationCodes.InvalidShape, ValidationSeverity.Error, cc.Id,
                    "connectorCheck.outputAs must be a non-empty identifier without dots.");
            if (cc.OnError is not null && cc.OnErrorBehavior is OnErrorBehavior.PassWithWarning)
                Add(ValidationCodes.OnErrorUnused, ValidationSeverity.Warning, cc.Id,
                    "onError is never taken when onErrorBehavior is PassWithWarning.");
            // TimeoutMs is nullable here; null passes and only zero or negative values are
            // rejected.
            if (cc.TimeoutMs is <= 0)
                Add(ValidationCodes.InvalidShape, ValidationSeverity.Error, cc.Id, "timeoutMs must be positive.");

            var inputTypes = new Dictionary<string, StaticType>(StringComparer.Ordinal);
            // Mapped expressions are type-checked before the connector is resolved, so expression
            // errors appear even when the connector cannot be found.
            foreach (var (name, expr) in cc.InputMap)
                inputTypes[name] = _owner._typeChecker.Check(expr, scope, cc.Id, _findings);

            if (!ConnectorRef.TryParse(cc.ConnectorRef, out var ref_))
            {
                Add(ValidationCodes.ConnectorRefUnparsable, ValidationSeverity.Error, cc.Id,
                    $"connectorRef '{cc.ConnectorRef}' is not of the form id@vN.");
                exit.OpenRoots.Add(cc.OutputAs);
                return;
            }
            if (!_ctx.ReferentialChecks)
            {
                exit.OpenRoots.Add(cc.OutputAs);
                return;
            }
            if (!_ctx.Connectors.TryGetValue(ref_, out var rec))
            {
                Add(ValidationCodes.ConnectorNotFound, ValidationSeverity.Error, cc.Id,
                    $"Connector {ref_} does not exist.");
                exit.OpenRoots.Add(cc.OutputAs);
                return;
            }
            if (rec.State != RulesetState.Published)
            {
                if (rec.State == RulesetState.Deprecated)
                    Add(ValidationCodes.DeprecatedReference, ValidationSeverity.Warning, cc.Id,
                        $"Connector {ref_} is deprecated.");
                else
                    Add(ValidationCodes.ConnectorNotPublished, ValidationSeverity.Error, cc.Id,
                        $"Connector {ref_} is {rec.State}, not Published.");
            }

            var op = rec.Definition.FindOperation(cc.Operation);
            if (op is null)
            {
                Add(ValidationCodes.ConnectorOperationNotFound, ValidationSeverity.Error, cc.Id,
                    $"Connector {ref_} has no operation '{cc.Operation}' (available: {string.Join(", ", rec.Definition.Operations.Select(o => o.Name))}).");
                exit.OpenRoots.Add(cc.OutputAs);
                return;
            }

            // Missing optional parameters are fine and missing required ones are errors. A type
            // mismatch is an error, and a nullable known value feeding a required parameter only
            // warns.
            foreach (var p in op.Parameters)
            {
                if (!inputTypes.TryGetValue(p.Name, out var t))
                {
                    if (p.Required)
                        Add(ValidationCodes.ConnectorParameterMissing, ValidationSeverity.Error, cc.Id,
                            $"Required parameter '{p.Name}' of {ref_}/{op.Name} is not mapped.");
                    continue;
                }
                if (!TypeChecker.IsAssignable(t, p.Type))
                    Add(ValidationCodes.ConnectorParameterType, ValidationSeverity.Error, cc.Id,
                        $"Parameter '{p.Name}' of {ref_}/{op.Name} expects {p.Type.ToToken()} but the mapped expression is {t.Describe()}.");
                else if (p.Required && t.Nullable && t.IsKnown)
                    Add(ValidationCodes.CoercibleComparison, ValidationSeverity.Warning, cc.Id,
                        $"Required parameter '{p.Name}' of {ref_}/{op.Name} is mapped from a nullable value.");
            }
            // Reverse direction: every inputMap key must name a declared parameter of the
            // operation.
            foreach (var name in cc.InputMap.Keys)
                if (op.FindParameter(name) is null)
                    Add(ValidationCodes.ConnectorParameterUnknown, ValidationSeverity.Error, cc.Id,
                        $"inputMap maps '{name}' but {ref_}/{op.Name} declares no such parameter.");

            // Marks the root as known, so any subpath not among the effective outputs is reported
            // as undeclared when read.
            exit.Roots.Add(cc.OutputAs);
            foreach (var o in op.EffectiveOutputs)
                exit.Paths[$"{cc.OutputAs}.{o.Name}"] = StaticType.Of(o.Type, o.Nullable, null);
        }

        /// <summary>
        /// Every sub-ruleset exposes this same fixed result shape, whatever ruleset it references;
        /// score is a nullable number.
        /// </summary>
        private static readonly IReadOnlyList<(string Path, StaticType Type)> SubRulesetOutputs =
        [
            ("outcome", StaticType.Known(RuleValueType.String)),
            ("hardFail", StaticType.Known(RuleValueType.Bool)),
            ("score", StaticType.Known(RuleValueType.Number, true)),
            ("reasonCodes", StaticType.Known(RuleValueType.Array)),
        ];

        private void ValidateSubRuleset(SubRulesetNode sr, ScopeResolver scope, ScopeState exit)
        {
            CheckShadowing(sr.OutputAs, sr.Id, "outputAs");
            if (string.IsNullOrWhiteSpace(sr.OutputAs) || sr.OutputAs.Contains('.', StringComparison.Ordinal))
                Add(ValidationCodes.InvalidShape, ValidationSeverity.Error, sr.Id,
                    "subRuleset.outputAs must be a non-empty identifier without dots.");

            var inputTypes = new Dictionary<string, StaticType>(StringComparer.Ordinal);
            if (sr.InputMap is not null)
                foreach (var (name, expr) in sr.InputMap)
                    inputTypes[name] = _owner._typeChecker.Check(expr, scope, sr.Id, _findings);

            // Unlike connectors, these outputs are declared before any reference check, so reads
            // of them stay typed even when the reference cannot be resolved.
            exit.Roots.Add(sr.OutputAs);
            foreach (var (path, type) in SubRulesetOutputs)
                exit.Paths[$"{sr.OutputAs}.{path}"] = type;

            if (!RulesetRef.TryParse(sr.RulesetRef, out var ref_))
            {
                Add(ValidationCodes.SubRulesetRefUnparsable, ValidationSeverity.Error, sr.Id,
                    $"rulesetRef '{sr.RulesetRef}' is not of the form id@vN.");
                return;
            }
            // Self-reference is detected by id alone, so a reference to another version of the
            // same ruleset is also rejected.
            if (ref_.Id == _doc.RulesetId)
            {
                Add(ValidationCodes.SubRulesetRecursion, ValidationSeverity.Error, sr.Id,
                    $"Ruleset '{_doc.RulesetId}' references itself.");
                return;
            }
            if (!_ctx.ReferentialChecks)
                return;

            if (!_ctx.SubRulesets.TryGetValue(ref_, out var rec))
            {
                Add(ValidationCodes.SubRulesetNotFound, ValidationSeverity.Error, sr.Id,
                    $"Sub-ruleset {ref_} does not exist.");
                return;
            }
            if (rec.State != RulesetState.Published)
            {
                if (rec.State == RulesetState.Deprecated)
                    Add(ValidationCodes.DeprecatedReference, ValidationSeverity.Warning, sr.Id,
                        $"Sub-ruleset {ref_} is deprecated.");
                else
                    Add(ValidationCodes.SubRulesetNotPublished, ValidationSeverity.Error, sr.Id,
                        $"Sub-ruleset {ref_} is {rec.State}, not Published.");
            }

            // Reuses the contract being validated when the ids match, otherwise takes the loaded
            // one; null means it did not parse or was not loaded.
            ContractSchema? subContract = null;
            if (ContractRef.TryParse(rec.Document.ContractVersion, out var subCref))
            {
                subContract = subCref == _contract.Ref ? _contract
                    : (_ctx.Contracts.TryGetValue(subCref, out var s) ? s : null);
            }

            var startNode = rec.Document.FindStart();

            // No inputMap: the sub-ruleset's inputs are matched by path against this contract.
            if (sr.InputMap is null)
            {
                if (startNode is not null && subContract is not null)
                    foreach (var input in startNode.Inputs)
                        foreach (var f in subContract.Match(input))
                        {
                            if (!_contract.TryGetField(f.Path, out var mine))
                                Add(ValidationCodes.SubRulesetInputType, ValidationSeverity.Error, sr.Id,
                                    $"Sub-ruleset {ref_} requires input '{f.Path}' which contract {_contract.Ref} does not define; add an inputMap.");
                            else if (mine.Type != f.Type)
                                Add(ValidationCodes.SubRulesetInputType, ValidationSeverity.Error, sr.Id,
                                    $"Sub-ruleset {ref_} input '{f.Path}' is {f.Type.ToToken()} in {subCref} but {mine.Type.ToToken()} in {_contract.Ref}.");
                        }
                return;
            }

            // Without the sub-contract, mapped keys and required inputs cannot be checked, so only
            // the output roots declared above remain.
            if (subContract is null)
                return; // contract not loaded; declared outputs unchanged

            // Each mapped key must be a field of the sub-ruleset's contract and its expression
            // type must be assignable to that field.
            foreach (var (path, t) in inputTypes)
            {
                if (!subContract.TryGetField(path, out var f))
                    Add(ValidationCodes.SubRulesetInputType, ValidationSeverity.Error, sr.Id,
                        $"inputMap targets '{path}' which does not exist in contract {subContract.Ref} of {ref_}.");
                else if (!TypeChecker.IsAssignable(t, f.Type))
                    Add(ValidationCodes.SubRulesetInputType, ValidationSeverity.Error, sr.Id,
                        $"inputMap '{path}' expects {f.Type.ToToken()} but the mapped expression is {t.Describe()}.");
            }
            if (startNode is not null)
                foreach (var input in startNode.Inputs)
                    foreach (var f in subContract.Match(input))
                    {
                        // Every non-nullable field covered by the sub-ruleset's start inputs must
                        // be mapped, except the reference-id path, which is exempt.
                        if (!f.Nullable && !string.Equals(f.Path, ContractSchema.ReferenceIdPath, StringComparison.Ordinal)
                            && !inputTypes.ContainsKey(f.Path))
                            Add(ValidationCodes.SubRulesetInputType, ValidationSeverity.Error, sr.Id,
                                $"Sub-ruleset {ref_} requires input '{f.Path}' which inputMap does not provide.");
                    }
        }

        /// <summary>
        /// Warns when a name equals a reserved root, equals a contract field, or is the first part
        /// of one; with a field "order.total", an outputAs of "order" is flagged. Empty names
        /// return early because callers report them separately.
        /// </summary>
        private void CheckShadowing(string name, string nodeId, string what)
        {
            if (string.IsNullOrEmpty(name)) return;
            // "accumulators" and "vars" are reserved roots of the scope.
            if (name is EvaluationScope.VarsPrefix or EvaluationScope.AccumulatorsPrefix ||
                _contract.Fields.Keys.Any(k => k.StartsWith(name + ".", StringComparison.Ordinal) || k == name))
                Add(ValidationCodes.ScopeShadowing, ValidationSeverity.Warning, nodeId,
                    $"{what} '{name}' shadows a contract root or reserved prefix; fields under it become unreachable.");
        }

        /// <summary>
        /// A parse failure produces one warning per placeholder, and the checker's findings are
        /// collected apart and re-emitted as warnings, so reason text problems never become errors.
        /// Contract fields read by placeholders are still recorded as used through the resolver.
        /// </summary>
        private void CheckTemplate(string template, string nodeId, ScopeResolver scope)
        {
            if (string.IsNullOrEmpty(template)) return;
            foreach (var ph in ExtractPlaceholders(template))
            {
                Expression expr;
                try { expr = TemplateExpressionParser.Parse(ph); }
                catch (FormatException e)
                {
                    Add(ValidationCodes.TemplatePlaceholderInvalid, ValidationSeverity.Warning, nodeId,
                        $"reasonText placeholder '{{{ph}}}' cannot be parsed: {e.Message}");
                    continue;
                }
                var inner = new List<ValidationFinding>();
                _owner._typeChecker.Check(expr, scope, nodeId, inner);
                foreach (var f in inner)
                    Add(ValidationCodes.TemplatePlaceholderInvalid, ValidationSeverity.Warning, nodeId,
                        $"reasonText placeholder '{{{ph}}}': {f.Message}");
            }
        }

        /// <summary>The text between each "{" and the next "}" in the template; "{{" is skipped as a literal brace.</summary>
        private static IEnumerable<string> ExtractPlaceholders(string template)
        {
            // Trace for "Hi {name} {{x}} {a": "name" is yielded, the "{{" pair is skipped so "x"
            // is not read, and the unclosed "{a" yields "a". A closing "}}" has no special
            // meaning.
            for (var i = 0; i < template.Length; i++)
            {
                if (template[i] != '{') continue;
                if (i + 1 < template.Length && template[i + 1] == '{') { i++; continue; }
                var close = template.IndexOf('}', i + 1);
                // An unclosed brace yields the rest of the template, which then goes to the parser
                // like any other placeholder.
                if (close < 0) { yield return template[(i + 1)..]; break; }
                yield return template[(i + 1)..close];
                i = close;
            }
        }

        /// <summary>
        /// First, every start input must match at least one contract field; a blank entry is always
        /// an error. Then every contract field that analysis read must be covered by start.inputs.
        /// The ordinal sort makes the order of those warnings stable.
        /// </summary>
        private void CheckStartInputs(StartNode? start)
        {
            if (start is null) return;
            foreach (var input in start.Inputs)
            {
                if (string.IsNullOrWhiteSpace(input) || !_contract.Match(input).Any())
                    Add(ValidationCodes.UnknownStartInput, ValidationSeverity.Error, start.Id,
                        $"start.inputs entry '{input}' matches no field of contract {_contract.Ref}.");
            }
            foreach (var used in _usedContractFields.OrderBy(x => x, StringComparer.Ordinal))
                if (!ContractSchema.IsCovered(used, start.Inputs))
                    Add(ValidationCodes.FieldNotDeclaredAsInput, ValidationSeverity.Warning, start.Id,
                        $"Field '{used}' is used but not declared in start.inputs.");
        }

        /// <summary>
        /// Scans every node syntactically, without regard to reachability or flow, so the
        /// unused-variable check does not depend on a sound graph. Placeholders that fail to parse
        /// are skipped silently here because CheckTemplate already reports them.
        /// </summary>
        private void CollectVariableReferences()
        {
            foreach (var node in _doc.Nodes)
            {
                foreach (var e in NodeExpressions(node))
                    Walk(e);
                // A switch field is a path string rather than an expression, so it is noted
                // directly.
                if (node is SwitchNode sn) NotePath(sn.Field);
                if (node is OutcomeNode o && o.ReasonText is { } rt)
                    foreach (var ph in ExtractPlaceholders(rt))
                    {
                        try { Walk(TemplateExpressionParser.Parse(ph)); } catch (FormatException) { }
                    }
            }
        }

        /// <summary>
        /// Recurses through function and operation arguments; any other expression kind contributes
        /// no variable reference.
        /// </summary>
        private void Walk(Expression expr)
        {
            switch (expr)
            {
                case VariableOperand v:
                    _referencedVars.Add(v.Name);
                    break;
                case FieldOperand f:
                    NotePath(f.Path);
                    break;
                case FunctionCall f:
                    foreach (var a in f.Args) Walk(a);
                    break;
                case Operation o:
                    foreach (var a in o.Args) Walk(a);
                    break;
            }
        }

        /// <summary>
        /// "vars.total.net" records "total"; a bare "vars." records an empty name.
        /// </summary>
        private void NotePath(string path)
        {
            if (path.StartsWith("vars.", StringComparison.Ordinal))
                _referencedVars.Add(path["vars.".Length..].Split('.')[0]);
        }

        /// <summary>
        /// Switch fields and outcome reason text are not expressions and are handled separately by
        /// the caller.
        /// </summary>
        private static IEnumerable<Expression> NodeExpressions(RuleNode node) => node switch
        {
            ConditionNode c => [c.Expr],
            SetVariableNode sv => [sv.Expr],
            ScoreNode sn => [sn.Delta],
            ConnectorCheckNode cc => cc.InputMap.Values,
            SubRulesetNode sr => sr.InputMap is null ? (IEnumerable<Expression>)[] : sr.InputMap.Values,
            _ => [],
        };

        /// <summary>
        /// Matching is by name only, so a read anywhere in the document counts, even on another
        /// branch or before the set; every set of an unread name is warned about.
        /// </summary>
        private void CheckUnusedVariables()
        {
            foreach (var sv in _doc.Nodes.OfType<SetVariableNode>())
                if (!_referencedVars.Contains(sv.Name))
                    Add(ValidationCodes.UnusedVariable, ValidationSeverity.Warning, sv.Id,
                        $"Variable '{sv.Name}' is set but never used.");
        }

        /// <summary>RS053/RS054 — composition depth and cycles, using the loaded sub-ruleset records.</summary>
        private void CheckComposition(RulesetDocument doc, int level, List<string> stack, string? reportNodeId)
        {
            foreach (var sr in doc.Nodes.OfType<SubRulesetNode>())
            {
                // Unparsable references are skipped; ValidateSubRuleset reports those on the root
                // document.
                if (!RulesetRef.TryParse(sr.RulesetRef, out var ref_)) continue;
                var nodeId = reportNodeId ?? sr.Id;

                // A cycle is reported with its full chain. The top-level document's reference to
                // itself is skipped, because ValidateSubRuleset already reports direct
                // self-reference there; a nested document's is reported here.
                if (stack.Contains(ref_.Id, StringComparer.Ordinal))
                {
                    if (level > 0 || ref_.Id != doc.RulesetId)
                        Add(ValidationCodes.SubRulesetRecursion, ValidationSeverity.Error, nodeId,
                            $"Recursive composition: {string.Join(" → ", stack)} → {ref_.Id}.");
                    continue;
                }
                // With MaxSubRulesetDepth 2, the chain A→B→C→D is reported at the C→D step,
                // because level 2 + 1 exceeds 2.
                if (level + 1 > _owner._options.MaxSubRulesetDepth)
                {
                    Add(ValidationCodes.SubRulesetDepthExceeded, ValidationSeverity.Error, nodeId,
                        $"Composition depth {level + 1} exceeds MaxSubRulesetDepth={_owner._options.MaxSubRulesetDepth} via {string.Join(" → ", stack)} → {ref_.Id}.");
                    continue;
                }
                // Records missing from the context end the descent; not-found is reported only for
                // the root document's own references.
                if (!_ctx.SubRulesets.TryGetValue(ref_, out var rec))
                    continue;
                // Each branch gets its own copy of the chain, so a ruleset reached through two
                // sibling branches is not treated as a cycle.
                var next = new List<string>(stack) { ref_.Id };
                CheckComposition(rec.Document, level + 1, next, nodeId);
            }
        }

        private void Add(string code, ValidationSeverity severity, string? nodeId, string message)
            => _findings.Add(new ValidationFinding(code, severity, nodeId, message));
    }
}
