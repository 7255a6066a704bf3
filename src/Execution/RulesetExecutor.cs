/*
 * Runs a compiled rule graph for one input and folds what fired into a single PASS, FLAG or FAIL
 * result with score, accumulators, route hints and a trace. ExecuteAsync builds a shared
 * RunControl and a root Run, which walks nodes depth-first from the start node and dispatches on
 * node type. Sub-ruleset nodes create nested Runs that share the RunControl, trace steps and
 * warnings but keep their own scope and fired list. Any abort, whether from a bad node, evaluation
 * error, budget overflow or sub-ruleset failure, is recorded once in the shared RunControl and
 * stops every level. Connector nodes resolve, invoke with per-attempt timeouts and retries, then
 * route on success or on the configured error behaviour.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Execution.Expressions;
using Verdict.RuleEngine.Validation;

namespace Verdict.RuleEngine.Execution;

/// <summary>
/// Deterministic graph executor. Walks a compiled rule plan from the start node,
/// evaluating vocabulary expressions against the scoped state, accumulating score
/// deltas and fired outcomes, and producing a bounded decision trace.
/// </summary>
/// <remarks>
/// <para>
/// <c>setVariable</c> and <c>score</c> nodes mutate the shared variable and accumulator bags;
/// <c>condition</c> follows either its true or its false targets; <c>switch</c> follows the first
/// case whose <c>when</c> key string-equals the field value; <c>connectorCheck</c>
/// delegates to the configured connector; <c>subRuleset</c> executes a child
/// document in an isolated variable / accumulator <i>frame</i> that shares the
/// trace and snapshot budget with the parent and whose outcomes bubble up;
/// <c>outcome</c> fires and — for first-match strategies — terminates the run.
/// </para>
/// <para>
/// The executor is stateless across runs: every
/// <see cref="ExecuteAsync(ExecutionPlan,CancellationToken)"/> call owns a fresh
/// scope, guard counter and trace, so one instance safely serves concurrent runs.
/// </para>
/// </remarks>
public sealed class RulesetExecutor
{
    /// <summary>
    /// Fields are set once in the constructor and only read afterwards, so one executor can be
    /// shared by runs that execute at the same time.
    /// </summary>
    private readonly ExpressionEvaluator _evaluator;
    private readonly TemplateRenderer _templates;
    private readonly IConnectorRegistry _connectors;
    private readonly RuleEngineOptions _options;
    private readonly ILogger<RulesetExecutor> _logger;

    /// <summary>
    /// Every dependency is optional. A missing connector registry makes each connectorCheck fail
    /// through its OnErrorBehavior path instead of throwing out of the run.
    /// </summary>
    public RulesetExecutor(
        ExpressionEvaluator? evaluator = null,
        IConnectorRegistry? connectors = null,
        RuleEngineOptions? options = null,
        ILogger<RulesetExecutor>? logger = null)
    {
        _evaluator = evaluator ?? new ExpressionEvaluator();
        // The template renderer is built on the same evaluator, so reason-text placeholders
        // resolve with the same rules as node expressions.
        _templates = new TemplateRenderer(_evaluator);
        _connectors = connectors ?? UnavailableConnectorRegistry.Instance;
        _options = options ?? new RuleEngineOptions();
        _logger = logger ?? NullLogger<RulesetExecutor>.Instance;
    }

    public async Task<RulesetExecutionResult> ExecuteAsync(
        ExecutionPlan plan,
        CancellationToken ct = default)
    {
        // Contract validation runs before any timing or trace state exists, so an invalid input
        // produces no partial trace.
        ArgumentNullException.ThrowIfNull(plan);
        // A run never starts from an input that violates the ruleset's own
        // declared contract.
        if (plan.Contract is not null)
            InputContractValidator.EnsureValid(plan.Contract, plan.Input);
        var started = Stopwatch.GetTimestamp();
        // One RunControl per call holds the visit counter, the first abort and the snapshot list
        // for the root run and every nested sub-ruleset run.
        var control = new RunControl(_options.NodeBudget);

        // The root decision snapshot: the exact document and input contract.
        if (plan.CaptureSnapshots)
            CaptureSnapshot(control, plan.Document, plan.Version, string.Empty, plan.Contract);

        var steps = new List<TraceStep>();
        var warnings = new List<string>();
        // The root run uses depth 0 and an empty id prefix. Sub-ruleset runs extend the prefix
        // with "nodeId/" so their trace ids stay distinct.
        var run = new Run(this, plan, plan.Document, plan.Input, control, steps, warnings, depth: 0, idPrefix: string.Empty);

        await run.RunAsync(ct).ConfigureAwait(false);

        // Aggregation reads only the root run's fired list. Sub-ruleset outcomes appear there only
        // as the entries their parent node adds.
        var (outcome, hard) = Aggregate(run.Fired);
        // An empty fired list would aggregate to PASS. Instead a synthetic FLAG is appended to the
        // same list that becomes FiredOutcomes, so a run that never decided is never reported as
        // passing.
        if (run.Fired.Count == 0)
        {
            run.Fired.Add(new FiredOutcome("(engine)", RuleOutcome.Flag, false, ExecutionReasonCodes.NoOutcome,
                "Execution finished without reaching an outcome node.", OutcomeSeverity.Warning));
            warnings.Add("No outcome node was reached; the engine forced a FLAG.");
            outcome = RuleOutcome.Flag;
            hard = false;
        }

        // Keeps the trace non-empty, so consumers can always read at least one step.
        if (steps.Count == 0)
        {
            steps.Add(new TraceStep("(engine)", "engine", null, "No node was visited.", null, null, null, 0));
        }

        // Accumulators are copied into a new ordinal dictionary, so the result does not share the
        // run scope's collection.
        var result = new RulesetExecutionResult
        {
            RulesetId = plan.Document.RulesetId,
            Version = plan.Version,
            Outcome = outcome,
            HardFail = hard,
            FiredOutcomes = run.Fired,
            Score = run.Scope.TotalScore,
            Accumulators = new Dictionary<string, decimal>(run.Scope.Accumulators, StringComparer.Ordinal),
            RouteHints = run.RouteHints,
            Trace = new ExecutionTrace(steps, warnings)
            {
                DecisionSnapshots = plan.CaptureSnapshots ? control.Snapshots.ToArray() : null,
            },
            Elapsed = Stopwatch.GetElapsedTime(started),
            Mode = plan.Mode,
            CorrelationId = plan.CorrelationId,
        };

        // Logs the number of trace steps, which counts error steps and nested sub-ruleset steps,
        // not just distinct graph nodes.
        _logger.LogDebug("Executed {RulesetId}@v{Version} in {Mode}: {Outcome} (hard={HardFail}, nodes={Nodes})",
            result.RulesetId, result.Version, result.Mode, result.Outcome, result.HardFail, steps.Count);

        return result;
    }

    // --------------------------------------------------------------------
    // Document -> snapshot (the DecisionSnapshot records what ran)
    // --------------------------------------------------------------------

    private static void CaptureSnapshot(
        RunControl control,
        RulesetDocument document,
        int version,
        string prefix,
        ContractSchema? contract)
    {
        // A snapshot stores the document hash, the document as JSON and, when a contract is given,
        // a JSON copy of it rebuilt from its serialized form. The prefix ties it to the trace ids:
        // empty for the root, "parentPrefix/nodeId/" for a child.
        control.Snapshots.Add(new DecisionSnapshot(
            document.RulesetId,
            version,
            prefix,
            DocumentHasher.ComputeHash(document),
            (JsonObject)DslJson.ToJsonNode(document),
            contract is null ? null : (JsonObject?)JsonNode.Parse(contract.ToJson())));
    }

    /// <summary>
    /// Picks the connector timeout for one attempt. A missing, zero or negative node value falls
    /// back to the default, and the result is capped at the maximum. For example, with a 10 s
    /// maximum a node asking for 30000 ms gets 10 s.
    /// </summary>
    private TimeSpan EffectiveTimeout(int? nodeTimeoutMs)
    {
        var requested = nodeTimeoutMs is { } ms && ms > 0
            ? TimeSpan.FromMilliseconds(ms)
            : _options.DefaultConnectorTimeout;

        return requested <= _options.MaxConnectorTimeout ? requested : _options.MaxConnectorTimeout;
    }

    /// <summary>
    /// Aggregation follow the <see cref="RuleOutcome"/> and
    /// <see cref="OutcomeSeverity"/> contracts: <b>FAIL</b> &gt; <b>FLAG</b> &gt;
    /// <b>PASS</b>. The run is a hard-fail only when a FAIL fired hard.
    /// </summary>
    public static (RuleOutcome Outcome, bool HardFail) Aggregate(IReadOnlyList<FiredOutcome> fired)
    {
        ArgumentNullException.ThrowIfNull(fired);

        var hasFail = false;
        var hasFlag = false;
        var hardFail = false;
        // Example: fired [FLAG, FAIL soft, FAIL hard] gives FAIL with hardFail true. [FLAG, FAIL
        // soft] gives FAIL with hardFail false. An empty list gives PASS with hardFail false. A
        // hard flag on a FLAG or PASS entry is ignored.
        foreach (var f in fired)
        {
            switch (f.Outcome)
            {
                case RuleOutcome.Fail:
                    hasFail = true;
                    // Hardness is OR-ed across FAIL entries only, so a single hard FAIL makes the
                    // whole list hard.
                    hardFail |= f.Hard;
                    break;
                case RuleOutcome.Flag:
                    hasFlag = true;
                    break;
            }
        }

        var outcome = hasFail ? RuleOutcome.Fail : hasFlag ? RuleOutcome.Flag : RuleOutcome.Pass;
        return (outcome, hardFail);
    }

    // --------------------------------------------------------------------
    // Shared per-run control state (nested runs include sub-rulesets)
    // --------------------------------------------------------------------

    private sealed class RunControl
    {
        /// <summary>
        /// Limit is the total number of node visits allowed across the root run and all nested runs
        /// together.
        /// </summary>
        public RunControl(int limit) => Limit = limit;

        public int Limit { get; }

        /// <summary>
        /// Incremented before a node is looked up, so visits to unknown node ids also use up the
        /// budget.
        /// </summary>
        public int Visited { get; set; }

        /// <summary>
        /// Abort state is derived from AbortOutcome, which Run.Abort sets only when it is still
        /// null; the first abort of the whole run is the one recorded.
        /// </summary>
        public bool Aborted => AbortOutcome is not null;

        public FiredOutcome? AbortOutcome { get; set; }

        public List<DecisionSnapshot> Snapshots { get; } = new();
    }

    /// <summary>
    /// Registry used when no connector registry is supplied to the constructor.
    /// Resolving always throws a <see cref="ConnectorException"/>, which the owning
    /// <c>connectorCheck</c> node converts into the normal <c>OnErrorBehavior</c>
    /// flow instead of aborting the whole run.
    /// </summary>
    private sealed class UnavailableConnectorRegistry : IConnectorRegistry
    {
        /// <summary>
        /// A single shared instance is enough because the registry holds no state.
        /// </summary>
        public static readonly UnavailableConnectorRegistry Instance = new();

        public Task<IConnector> ResolveAsync(ConnectorRef @ref, ExecutionMode mode, CancellationToken ct)
            => throw new ConnectorException($"No connector registry is configured; cannot resolve {@ref}.");
    }

    // --------------------------------------------------------------------
    // One walk over one document (the root document or one sub-ruleset)
    // --------------------------------------------------------------------

    private sealed class Run
    {
        /// <summary>
        /// A Run walks one document. Its scope, fired list, route hints and termination flag belong
        /// to that walk, while control, steps and warnings are shared with the parent and child
        /// runs.
        /// </summary>
        private readonly RulesetExecutor _owner;
        private readonly ExecutionPlan _plan;
        private readonly RulesetDocument _doc;
        private readonly Dictionary<string, RuleNode> _nodes;
        private readonly RunControl _control;
        private readonly List<TraceStep> _steps;
        private readonly List<string> _warnings;
        private readonly int _depth;
        private readonly string _idPrefix;
        private readonly IValueRedactor _redactor;
        /// <summary>
        /// Set by Abort and, under FirstMatch, by Fire. It stops this run only; other runs stop
        /// through the shared abort flag.
        /// </summary>
        private bool _terminated;

        public Run(
            RulesetExecutor owner,
            ExecutionPlan plan,
            RulesetDocument doc,
            JsonObject input,
            RunControl control,
            List<TraceStep> steps,
            List<string> warnings,
            int depth,
            string idPrefix)
        {
            _owner = owner;
            _plan = plan;
            _doc = doc;
            _nodes = new Dictionary<string, RuleNode>(StringComparer.Ordinal);
            // TryAdd keeps the first node when ids repeat, so later duplicates are never
            // reachable.
            foreach (var node in doc.Nodes)
                _nodes.TryAdd(node.Id, node);
            _control = control;
            _steps = steps;
            _warnings = warnings;
            _depth = depth;
            _idPrefix = idPrefix;
            // Each run builds its own redactor from the plan's redaction profile, so child runs
            // redact with the same profile as the root.
            _redactor = ProfileRedactor.Create(plan.Redaction);
            Scope = new EvaluationScope(input);
        }

        public EvaluationScope Scope { get; }

        public List<FiredOutcome> Fired { get; } = new();

        public List<string> RouteHints { get; } = new();

        public async Task RunAsync(CancellationToken ct)
        {
            // FindStart yields null unless the document has exactly one start node, judging by the
            // error text. That case aborts before any node is visited or counted.
            var start = _doc.FindStart();
            if (start is null)
            {
                AddStep("(start)", "start", expressionText: null,
                    "error: no single start node", null, null, null, 0);
                Abort("(start)", ExecutionReasonCodes.EvaluationError, "The document has no single start node.");
                return;
            }

            await VisitAsync(start.Id, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Targets are visited one after another and each branch is walked fully before the next
        /// begins. The check between targets lets a FirstMatch outcome or an abort deep in one
        /// branch skip its remaining siblings.
        /// </summary>
        private async Task FollowAsync(NodeTargets targets, CancellationToken ct)
        {
            foreach (var target in targets)
            {
                if (_terminated || _control.Aborted)
                    return;
                await VisitAsync(target, ct).ConfigureAwait(false);
            }
        }

        private async Task VisitAsync(string id, CancellationToken ct)
        {
            // Cancellation is checked at every node, and the exception propagates instead of
            // becoming an abort outcome.
            ct.ThrowIfCancellationRequested();
            if (_control.Aborted)
                return;

            // Runaway guard: the node budget is shared across nested runs.
            if (_control.Visited >= _control.Limit)
            {
                AddStep(id, "engine", null,
                    $"error: node budget {_control.Limit} exceeded", null, null, null, 0);
                Warn($"Node budget ({_control.Limit}) exceeded at '{_idPrefix}{id}'; execution aborted.");
                Abort(id, ExecutionReasonCodes.NodeBudgetExceeded,
                    "Node budget of " + _control.Limit.ToString(CultureInfo.InvariantCulture)
                    + " visited nodes exceeded at '" + id + "'.");
                return;
            }

            _control.Visited++;

            if (!_nodes.TryGetValue(id, out var node))
            {
                AddStep(id, "engine", null,
                    "error: unknown node '" + id + "'", null, null, null, 0);
                Abort(id, ExecutionReasonCodes.UnknownNode, "Node '" + id + "' does not exist.");
                return;
            }

            // Each step's elapsed time is measured from here, after the budget and lookup checks.
            // For branching nodes it covers only the node's own work, because the step is added
            // before successors run.
            var t0 = Stopwatch.GetTimestamp();

            switch (node)
            {
                case StartNode s:
                    AddStep(s.Id, s.NodeType, "start(" + string.Join(", ", s.Inputs) + ")",
                        null, null, null, null, Elapsed(t0));
                    await FollowAsync(s.Next, ct).ConfigureAwait(false);
                    break;

                case ConditionNode c:
                    await VisitConditionAsync(c, t0, ct).ConfigureAwait(false);
                    break;

                case SwitchNode sw:
                    await VisitSwitchAsync(sw, t0, ct).ConfigureAwait(false);
                    break;

                case SetVariableNode sv:
                    {
                        // A failed evaluation has already recorded the step and aborted, so
                        // returning skips the successors.
                        if (!TryEvaluate(sv.Expr, sv, t0, out var value))
                            return;
                        Scope.SetVariable(sv.Name, value.Value);
                        AddStep(sv.Id, sv.NodeType,
                            sv.Name + " = " + ExpressionPrinter.Print(sv.Expr),
                            $"{sv.Name} = {ExpressionPrinter.PrintResolved(value, _redactor)} → {value.Value.ToDisplayString()}",
                            ExpressionPrinter.CollectResolvedValues(value, _redactor),
                            null, null, Elapsed(t0));
                        await FollowAsync(sv.Next, ct).ConfigureAwait(false);
                        break;
                    }

                case ScoreNode sc:
                    {
                        if (!TryEvaluate(sc.Delta, sc, t0, out var value))
                            return;
                        // The delta must evaluate to a number. Any other type, even a
                        // numeric-looking string, aborts the run with an evaluation error.
                        if (value.Value is not NumberValue number)
                        {
                            EvaluationFailed(sc, t0, ExpressionPrinter.Print(sc.Delta),
                                $"score.delta evaluated to {value.Value.Type.ToString().ToLowerInvariant()} ({value.Value.ToDisplayString()}) instead of a number.");
                            return;
                        }
                        // AddToAccumulator returns the updated running total, which the trace
                        // shows after the arrow. For example, 10 plus a delta of 5 prints "→ 15".
                        var total = Scope.AddToAccumulator(sc.Accumulator, number.Value);
                        AddStep(sc.Id, sc.NodeType,
                            sc.Accumulator + " += " + ExpressionPrinter.Print(sc.Delta),
                            $"{sc.Accumulator} += {ExpressionPrinter.PrintResolved(value, _redactor)} → {CanonicalJson.FormatNumber(total)}",
                            ExpressionPrinter.CollectResolvedValues(value, _redactor),
                            null, null, Elapsed(t0));
                        await FollowAsync(sc.Next, ct).ConfigureAwait(false);
                        break;
                    }

                case ConnectorCheckNode cc:
                    await VisitConnectorAsync(cc, t0, ct).ConfigureAwait(false);
                    break;

                case SubRulesetNode sr:
                    await VisitSubRulesetAsync(sr, t0, ct).ConfigureAwait(false);
                    break;

                case RouteHintNode rh:
                    // Hints go into this run's own list. ExecuteAsync reports the root run's list.
                    RouteHints.Add(rh.Hint);
                    AddStep(rh.Id, rh.NodeType, rh.Hint, rh.Hint, null, null, null, Elapsed(t0));
                    await FollowAsync(rh.Next, ct).ConfigureAwait(false);
                    break;

                case OutcomeNode o:
                    VisitOutcome(o, t0);
                    break;

                // Any node type not matched above aborts the run, so the graph is never silently
                // skipped.
                default:
                    AddStep(node.Id, node.NodeType, null,
                        "error: unsupported node type", null, null, null, Elapsed(t0));
                    Abort(node.Id, ExecutionReasonCodes.EvaluationError, "Unsupported node type '" + node.NodeType + "'.");
                    break;
            }
        }

        private async Task VisitConditionAsync(ConditionNode c, long t0, CancellationToken ct)
        {
            if (!TryEvaluate(c.Expr, c, t0, out var value))
                return;
            bool truth;
            try
            {
                // Truthiness can itself throw for values the evaluator does not treat as
                // boolean-like; that becomes an evaluation abort like a failed expression.
                truth = ExpressionEvaluator.IsTruthy(value.Value);
            }
            catch (EvaluationException ex)
            {
                EvaluationFailed(c, t0, ExpressionPrinter.Print(c.Expr), ex.Message);
                return;
            }
            AddStep(c.Id, c.NodeType, ExpressionPrinter.Print(c.Expr),
                ExpressionPrinter.PrintResolved(value, _redactor),
                ExpressionPrinter.CollectResolvedValues(value, _redactor),
                truth, null, Elapsed(t0));
            // Exactly one of the two target lists is walked. An empty list simply ends this
            // branch.
            await FollowAsync(truth ? c.OnTrue : c.OnFalse, ct).ConfigureAwait(false);
        }

        private async Task VisitSwitchAsync(SwitchNode sw, long t0, CancellationToken ct)
        {
            // A missing path is treated as a null field here and goes to the default branch, not
            // to a case.
            var field = Scope.ResolvePath(sw.Field);
            var redactedField = _redactor.RedactField(sw.Field, field);
            NodeTargets? targets = null;
            string? matched = null;
            if (!field.IsNull)
            {
                // Cases are compared as ordinal strings against the field's switch key, and the
                // first matching case in declaration order wins. For example, a numeric field and
                // a case keyed "1" match only if ToSwitchKey renders the number as "1".
                var key = field.ToSwitchKey();
                foreach (var c in sw.Cases)
                {
                    if (string.Equals(c.Key, key, StringComparison.Ordinal))
                    {
                        targets = c.Value;
                        matched = c.Key;
                        break;
                    }
                }
            }
            // If no case matches and there is no default, targets stay null and the branch ends here.
            targets ??= sw.Default;

            // The trace stores the redacted field value. A result object that differs from the
            // original marks the field as redacted, which hides the matched case key in the text
            // as well.
            var values = new JsonObject { [sw.Field] = redactedField.ToJson() };
            var redacted = !ReferenceEquals(redactedField, field);
            var expression = matched is null
                ? "default"
                : redacted ? "case (redacted)" : "case " + matched;
            AddStep(sw.Id, sw.NodeType, "switch " + sw.Field,
                redactedField.ToDisplayString() + " → " + expression,
                values, null, null, Elapsed(t0));
            if (targets is not null)
                await FollowAsync(targets, ct).ConfigureAwait(false);
        }

        private void VisitOutcome(OutcomeNode o, long t0)
        {
            // Template warnings, such as unresolved placeholders, become run warnings prefixed
            // with the node's full id; the outcome still fires with whatever text was rendered.
            var rendered = _owner._templates.Render(o.ReasonText, Scope, _redactor);
            foreach (var warning in rendered.Warnings)
                Warn(_idPrefix + o.Id + ": " + warning);

            var outcome = o.Outcome.ToRuleOutcome();
            // The hard flag is honoured only for FAIL. A node marked hard with outcome FLAG fires
            // as a soft FLAG.
            var hard = o.Hard && outcome == RuleOutcome.Fail;
            var marker = outcome.ToToken() + (hard ? "(hard)" : string.Empty) + " " + o.ReasonCode;
            AddStep(o.Id, o.NodeType,
                string.IsNullOrEmpty(o.ReasonText) ? marker : marker + ": " + o.ReasonText,
                string.IsNullOrEmpty(rendered.Text) ? marker : marker + ": " + rendered.Text,
                null, null, null, Elapsed(t0));
            // Under FirstMatch this ends the run; under Collect the walk continues, though an
            // outcome node has no successors of its own here.
            Fire(o.Id, outcome, hard, o.ReasonCode, rendered.Text, o.Severity);
        }

        private async Task VisitConnectorAsync(ConnectorCheckNode cc, long t0, CancellationToken ct)
        {
            // Inputs are evaluated before the connector call: the connector
            // receives concrete values and never sees an evaluation context.
            var inputs = new Dictionary<string, JsonValue>(StringComparer.Ordinal);
            var requestParameters = new JsonObject();
            // A failed input evaluation aborts before any connector is resolved. The connector
            // gets the raw values while the trace gets a redacted copy of each.
            foreach (var kv in cc.InputMap)
            {
                if (!TryEvaluate(kv.Value, cc, t0, out var value))
                    return;
                inputs[kv.Key] = ToParameter(value.Value);
                requestParameters[kv.Key] = RedactRequestValue(cc.ConnectorRef, kv.Key, kv.Value, value.Value).ToJson();
            }

            var expressionText = $"{cc.ConnectorRef}.{cc.Operation}({string.Join(", ", cc.InputMap.Keys)})";
            var timeout = _owner.EffectiveTimeout(cc.TimeoutMs);
            // Only RetryThenFlag retries. For example, RetryCount 2 gives up to 3 attempts, while
            // every other behaviour makes exactly one.
            var maxAttempts = cc.OnErrorBehavior == OnErrorBehavior.RetryThenFlag
                ? cc.RetryCount + 1
                : 1;

            var attempts = 0;
            // Starting result used when no invocation happens. Each failure path replaces its
            // Error and Status, and success is never assumed.
            ConnectorResult result = new()
            {
                Success = false,
                Outputs = new JsonObject(),
                Status = "error",
                Attempts = 0,
                Error = "not invoked",
            };
            IConnector? connector = null;
            if (!ConnectorRef.TryParse(cc.ConnectorRef, out var connectorRef))
            {
                result = result with { Error = $"connectorRef '{cc.ConnectorRef}' is not of the form id@vN." };
                attempts = 1;                 // synthesized terminal result, no real attempt
            }
            else
            {
                try
                {
                    // Resolution depends on the execution mode. A ConnectorException becomes an
                    // "unresolved" result, while any other exception from resolution propagates
                    // out of the run.
                    connector = await _owner._connectors
                        .ResolveAsync(connectorRef, _plan.Mode, ct).ConfigureAwait(false);
                }
                catch (ConnectorException ex)
                {
                    result = result with { Error = ex.Message, Status = "unresolved" };
                    attempts = 1;                 // synthesized terminal result, no real attempt
                }
            }

            if (connector is not null)
            {
                var ctx = new ConnectorInvocationContext(
                    _plan.Mode, _doc.RulesetId, _plan.Version, cc.Id, _plan.CorrelationId, timeout);

                // Attempts follow one another with no delay, and the loop stops at the first
                // successful result.
                for (var attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    attempts++;
                    // The linked source gives each attempt its own timeout while still honouring
                    // cancellation of the whole run.
                    using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeoutSource.CancelAfter(timeout);
                    try
                    {
                        result = await connector
                            .InvokeAsync(cc.Operation, inputs, ctx, timeoutSource.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        result = new ConnectorResult
                        {
                            Success = false,
                            Outputs = new JsonObject(),
                            Status = "timeout",
                            Attempts = 1,
                            Error = $"Connector call timed out after {timeout.TotalMilliseconds.ToString(CultureInfo.InvariantCulture)} ms.",
                        };
                    }
                    catch (Exception ex) when (ex is not (OperationCanceledException or OutOfMemoryException))
                    {
                        result = new ConnectorResult
                        {
                            Success = false,
                            Outputs = new JsonObject(),
                            Status = "error",
                            Attempts = 1,
                            Error = ex.Message,
                        };
                    }

                    // A connector may report several attempts inside one call. Those extras are
                    // added, so a single call reporting 3 attempts counts as 3.
                    if (result.Attempts > 1)
                        attempts += result.Attempts - 1;

                    if (result.Success)
                        break;
                }
            }

            var elapsed = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
            var redactedOutputs = new JsonObject();
            // Outputs are redacted under the path OutputAs.key for the trace only. The scope
            // receives the unredacted outputs.
            foreach (var output in result.Outputs)
                redactedOutputs[output.Key] = _redactor.RedactField(
                    cc.OutputAs + "." + output.Key,
                    RuleValue.FromJson(output.Value)).ToJson();

            var meta = new ConnectorTraceInfo(cc.ConnectorRef, cc.Operation, requestParameters, result.Status,
                elapsed, attempts, redactedOutputs, result.Error);

            if (result.Success)
            {
                // Outputs become readable by later expressions under OutputAs.
                Scope.SetOutput(cc.OutputAs, result.Outputs);
                var resolved = result.Status + ": " + string.Join(", ",
                    redactedOutputs.Select(kv => $"{cc.OutputAs}.{kv.Key}={RuleValue.FromJson(kv.Value).ToDisplayString()}"));
                AddStep(cc.Id, cc.NodeType, expressionText, resolved, null, null, meta, Elapsed(t0));

                // A successful call can still demand review. The FLAG is fired before OnSuccess is
                // followed, and under FirstMatch that FLAG ends the run, so the success targets
                // are not walked.
                if (result.ForceFlag)
                {
                    Fire(cc.Id, RuleOutcome.Flag, false, ExecutionReasonCodes.ConnectorFlag,
                        $"Connector {cc.ConnectorRef}/{cc.Operation} requested manual review.", OutcomeSeverity.Warning);
                    Warn($"{_idPrefix}{cc.Id}: connector requested a FLAG.");
                }

                await FollowAsync(cc.OnSuccess, ct).ConfigureAwait(false);
                return;
            }

            var error = result.Error ?? "unknown connector error";
            AddStep(cc.Id, cc.NodeType, expressionText,
                result.Status + ": " + error, null, null, meta, Elapsed(t0));
            Warn($"{_idPrefix}{cc.Id}: connector {cc.ConnectorRef}/{cc.Operation} failed after {attempts} attempt(s): {error}");

            // Outputs are exposed on every failure path, even when empty, so later nodes can read
            // OutputAs. Fail fires a soft FAIL; any behaviour other than Fail and PassWithWarning,
            // including RetryThenFlag, fires a FLAG.
            switch (cc.OnErrorBehavior)
            {
                case OnErrorBehavior.Fail:
                    Scope.SetOutput(cc.OutputAs, result.Outputs);
                    Fire(cc.Id, RuleOutcome.Fail, false, ExecutionReasonCodes.ConnectorError,
                        $"Connector {cc.ConnectorRef}/{cc.Operation} failed: {error}", OutcomeSeverity.Critical);
                    break;

                // Continues on the success path as if the call had succeeded. The earlier warning
                // is the only record of the failure, and OnError is not followed.
                case OnErrorBehavior.PassWithWarning:
                    Scope.SetOutput(cc.OutputAs, result.Outputs);
                    await FollowAsync(cc.OnSuccess, ct).ConfigureAwait(false);
                    return;

                default:
                    Scope.SetOutput(cc.OutputAs, result.Outputs);
                    Fire(cc.Id, RuleOutcome.Flag, false, ExecutionReasonCodes.ConnectorError,
                        $"Connector {cc.ConnectorRef}/{cc.Operation} failed: {error}", OutcomeSeverity.Warning);
                    break;
            }

            // OnError is walked only if the fired outcome did not terminate the run, which in
            // practice means Collect strategy.
            if (cc.OnError is not null)
                await FollowAsync(cc.OnError, ct).ConfigureAwait(false);
        }

        // ----------------------------------------------- sub-ruleset isolate

        private async Task VisitSubRulesetAsync(SubRulesetNode sr, long t0, CancellationToken ct)
        {
            ContractSchema? childContract = null;
            var expressionText = "subRuleset " + sr.RulesetRef + " → " + sr.OutputAs;

            // ---- 1. resolve the exact immutable child revision -------------
            if (!RulesetRef.TryParse(sr.RulesetRef, out var rulesetRef))
            {
                // Every failure before the child starts goes through SubRulesetFailed, which
                // aborts the whole run rather than producing an outcome for this node.
                SubRulesetFailed(sr, t0, expressionText, ExecutionReasonCodes.SubRulesetError,
                    $"rulesetRef '{sr.RulesetRef}' is not of the form id@vN.");
                return;
            }
            // The root run is depth 0, so with MaxSubRulesetDepth 2 a grandchild (depth 2) may run
            // and a great-grandchild (depth 3) aborts.
            if (_depth + 1 > _owner._options.MaxSubRulesetDepth)
            {
                SubRulesetFailed(sr, t0, expressionText, ExecutionReasonCodes.SubRulesetDepthExceeded,
                    $"Sub-ruleset depth {_depth + 1} exceeds MaxSubRulesetDepth={_owner._options.MaxSubRulesetDepth}.");
                return;
            }
            var record = await _plan.SubRulesets.ResolveAsync(rulesetRef, _plan.Mode, ct).ConfigureAwait(false);
            if (record is null)
            {
                SubRulesetFailed(sr, t0, expressionText, ExecutionReasonCodes.SubRulesetError,
                    $"Sub-ruleset {rulesetRef} is not available for {_plan.Mode} execution.");
                return;
            }

            // ---- 2. build the child's input ---------------------------------
            JsonObject input;
            if (sr.InputMap is null)
            {
                // Without an input map, the child receives the parent's input object itself rather
                // than a copy.
                input = Scope.Input;
            }
            else
            {
                input = new JsonObject();
                foreach (var kv in sr.InputMap)
                {
                    if (!TryEvaluate(kv.Value, sr, t0, out var value))
                        return;
                    // Map keys are dotted paths. For example, "customer.id" writes into a nested
                    // "customer" object in the child input.
                    SetPath(input, kv.Key, value.Value.ToJson());
                }
                // The reference id is carried over from the parent's input unless the map already
                // sets it. It is deep-cloned because a JSON node can have only one parent.
                if (!input.ContainsKey(ContractSchema.ReferenceIdPath)
                    && Scope.Input.TryGetPropertyValue(ContractSchema.ReferenceIdPath, out var referenceId))
                {
                    input[ContractSchema.ReferenceIdPath] = referenceId?.DeepClone();
                }
            }

            // A private typed copy is the isolate boundary: the child writes
            // only its own copy and its own scope, never the parent document.
            var childDocument = DslJson.Deserialize(DslJson.Serialize(record.Document));

            // ---- 3. contract-first: the child's own declared input gate ----
            if (_plan.Contracts is not null)
            {
                // When a contract resolver is configured, a child whose contract reference cannot
                // be parsed or resolved is rejected instead of run without a contract.
                if (!ContractRef.TryParse(childDocument.ContractVersion, out var childRef)
                    || (childContract = await _plan.Contracts.GetAsync(childRef, ct).ConfigureAwait(false)) is null)
                {
                    SubRulesetFailed(sr, t0, expressionText, "SUB_RULESET_INPUT_INVALID",
                        "The child input contract is unavailable or invalid.");
                    return;
                }

                // Snapshot the contract's current validator set without
                // aliasing the resolver's cached instance.
                childContract = ContractSchema.FromJson(childContract.ToJson());
            }

            // The child snapshot is captured before input validation, so a rejected input still
            // leaves a record of the document and contract it was checked against.
            if (_plan.CaptureSnapshots)
            {
                RulesetExecutor.CaptureSnapshot(_control, childDocument, record.Version,
                    _idPrefix + sr.Id + "/", childContract);
            }

            if (childContract is not null)
            {
                var findings = InputContractValidator.Validate(childContract, input);
                if (findings.Count > 0)
                {
                    SubRulesetFailed(sr, t0, expressionText, "SUB_RULESET_INPUT_INVALID",
                        $"Child input does not satisfy {childContract.Ref}: " +
                        string.Join("; ", findings.Select(f => f.Path + ": " + f.Message)));
                    return;
                }
            }

            // The child shares the budget, trace, warnings and snapshot list with the parent but
            // starts with a fresh scope built from the input above, so its variables and
            // accumulators never touch the parent's.
            var nested = new Run(_owner, _plan, childDocument, input, _control, _steps, _warnings,
                _depth + 1, _idPrefix + sr.Id + "/");
            await nested.RunAsync(ct).ConfigureAwait(false);

            // ---- 4. an abort inside the child aborts the parent ------------
            // (the parent keeps its node-budget invariant: total visits never
            // exceed the limit, even across nesting levels).
            if (_control.AbortOutcome is { } childAbort)
            {
                AddStep(sr.Id, sr.NodeType, expressionText,
                    "aborted: " + childAbort.ReasonText,
                    null, null, null, Elapsed(t0));
                Fired.Add(new FiredOutcome(sr.Id, RuleOutcome.Fail, true, childAbort.ReasonCode,
                    $"Sub-ruleset {rulesetRef} aborted: {childAbort.ReasonText}", OutcomeSeverity.Critical));
                return;
            }

            // ---- 5. aggregate the child's outcomes into ONE result ---------
            var (outcome, hard) = Aggregate(nested.Fired);
            if (nested.Fired.Count == 0)
                outcome = RuleOutcome.Flag;

            var codes = new JsonArray();
            foreach (var f in nested.Fired)
                codes.Add(f.ReasonCode);

            // Only this summary object reaches the parent scope, under OutputAs. The score is null
            // when the child never scored.
            var output = new JsonObject
            {
                ["outcome"] = outcome.ToToken(),
                ["hardFail"] = hard,
                ["score"] = nested.Scope.TotalScore is { } score
                    ? JsonValue.Create(CanonicalJson.Normalize(score))
                    : null,
                ["reasonCodes"] = codes,
            };
            Scope.SetOutput(sr.OutputAs, output);

            var resolved = $"{outcome.ToToken()} hardFail={(hard ? "true" : "false")} score={(nested.Scope.TotalScore is { } total ? CanonicalJson.FormatNumber(total) : "null")} reasons=[{string.Join(", ", nested.Fired.Select(f => f.ReasonCode))}]";
            AddStep(sr.Id, sr.NodeType, expressionText, resolved, output.DeepClone(), null, null, Elapsed(t0));

            // Only a hard child FAIL fires in the parent. Soft FAILs and FLAGs are visible only
            // through the output object. Under FirstMatch this fire ends the parent run before
            // Next.
            if (hard)
            {
                Fire(sr.Id, RuleOutcome.Fail, true, ExecutionReasonCodes.SubRulesetHardFail,
                    $"Sub-ruleset {rulesetRef} hard-failed ({string.Join(", ", nested.Fired.Where(f => f.Hard && f.Outcome == RuleOutcome.Fail).Select(f => f.ReasonCode))}).",
                    OutcomeSeverity.Critical);
            }

            await FollowAsync(sr.Next, ct).ConfigureAwait(false);
        }

        private void SubRulesetFailed(SubRulesetNode sr, long t0, string expressionText, string code, string message)
        {
            AddStep(sr.Id, sr.NodeType, expressionText,
                "error: " + message, null, null, null, Elapsed(t0));
            Warn(_idPrefix + sr.Id + ": " + message);
            Abort(sr.Id, code, message);
        }

        /// <summary>
        /// A value taken directly from a field uses that field's redaction rule. A value computed
        /// from any redacted field is masked outright. Either way, the per-connector parameter rule
        /// is applied last.
        /// </summary>
        private RuleValue RedactRequestValue(
            string connectorRef,
            string parameter,
            Expression expression,
            RuleValue value)
        {
            var redacted = value;
            if (expression is FieldOperand field)
            {
                redacted = _redactor.RedactField(field.Path, redacted);
            }
            else if (ReferencesRedactedField(expression))
            {
                // A transform of a sensitive value (e.g. toUpper) must inherit
                // that classification before any connector sees the request.
                redacted = ProfileRedactor.Apply(RedactionStrategy.Mask, redacted);
            }
            return _redactor.RedactConnectorParameter(connectorRef, parameter, redacted);
        }

        private bool ReferencesRedactedField(Expression expression)
        {
            // Redacting a probe string and checking whether a different instance comes back tells
            // whether the field's path is redacted, without needing the real value.
            var probe = RuleValue.FromString("probe");
            switch (expression)
            {
                case FieldOperand field:
                    return !ReferenceEquals(_redactor.RedactField(field.Path, probe), probe);
                case FunctionCall call:
                    // Function and operator arguments are searched recursively. Any other
                    // expression kind, such as a literal, counts as not referencing a redacted
                    // field.
                    return call.Args.Any(ReferencesRedactedField);
                case Operation operation:
                    return operation.Args.Any(ReferencesRedactedField);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only EvaluationException is caught and turned into a trace step plus an abort. Other
        /// exceptions leave the run. On false the out value must not be read.
        /// </summary>
        private bool TryEvaluate(Expression expr, RuleNode node, long t0, out ResolvedExpression resolved)
        {
            try
            {
                resolved = _owner._evaluator.EvaluateResolved(expr, Scope);
                return true;
            }
            catch (EvaluationException ex)
            {
                EvaluationFailed(node, t0, ExpressionPrinter.Print(expr), ex.Message);
                resolved = default!;
                return false;
            }
        }

        private void EvaluationFailed(RuleNode node, long t0, string expressionText, string message)
        {
            AddStep(node.Id, node.NodeType, expressionText,
                "error: " + message, null, null, null, Elapsed(t0));
            Warn(_idPrefix + node.Id + ": evaluation error: " + message);
            Abort(node.Id, ExecutionReasonCodes.EvaluationError, "Evaluation error in node '" + node.Id + "': " + message);
        }

        /// <summary>
        /// Every abort is a hard critical FAIL in this run's fired list. It also ends this run, and
        /// through the shared control every other run.
        /// </summary>
        private void Abort(string nodeId, string reasonCode, string message)
        {
            var fired = new FiredOutcome(
                nodeId, RuleOutcome.Fail, true, reasonCode, message, OutcomeSeverity.Critical);
            Fired.Add(fired);
            _terminated = true;
            // The first abort in the run tree wins; later aborts still add their own fired entry
            // to their run's list.
            _control.AbortOutcome ??= fired;
        }

        private void Fire(string nodeId, RuleOutcome outcome, bool hard, string reasonCode,
            string? reasonText, OutcomeSeverity? severity)
        {
            Fired.Add(new FiredOutcome(nodeId, outcome, hard, reasonCode, reasonText, severity));

            // A FirstMatch run stops at the first outcome it fires;
            // a Collect run keeps walking the graph.
            if (_doc.Strategy == EvaluationStrategy.FirstMatch)
                _terminated = true;
        }

        private void AddStep(
            string nodeId,
            string nodeType,
            string? expressionText,
            string? resolvedText,
            JsonNode? values,
            bool? boolResult,
            ConnectorTraceInfo? connector,
            double elapsedMs)
        {
            // Prefixing makes child step ids read "subNodeId/childNodeId", matching the snapshot
            // prefixes.
            _steps.Add(new TraceStep(
                _idPrefix + nodeId, nodeType, expressionText, resolvedText, values, boolResult, connector, elapsedMs));
        }

        private void Warn(string message) => _warnings.Add(message);

        private static double Elapsed(long t0) => Stopwatch.GetElapsedTime(t0).TotalMilliseconds;

        /// <summary>
        /// Scalars pass through unchanged and a null value stays null. Arrays and objects are sent
        /// as a JSON string of their canonical text, for example [1,2] becomes the string "[1,2]".
        /// </summary>
        private static JsonValue? ToParameter(RuleValue value)
        {
            var json = value.ToJson();
            if (json is JsonValue jv)
                return jv;

            // Arrays and objects go to the connector as their canonical JSON
            // text; connector options own any deeper structural parsing.
            return json is null ? null : JsonValue.Create(CanonicalJson.Serialize(json));
        }

        private static void SetPath(JsonObject root, string path, JsonNode? value)
        {
            // Intermediate segments that are missing or not objects are replaced by new objects.
            // For example, "a.b" on {"a":1} gives {"a":{"b":value}}. A path without dots sets a
            // top-level key.
            var segments = path.Split('.');
            var current = root;
            for (var i = 0; i < segments.Length - 1; i++)
            {
                if (current[segments[i]] is not JsonObject next)
                {
                    next = new JsonObject();
                    current[segments[i]] = next;
                }
                current = next;
            }
            current[segments[^1]] = value;
        }
    }
}
