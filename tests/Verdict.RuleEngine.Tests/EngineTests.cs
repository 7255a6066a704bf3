/*
 * Drives DefaultRuleEngine end to end over in-memory stores. The tests cover version selection and
 * state eligibility, trace and test-run persistence, contract validation before execution, and
 * sub-ruleset calls with depth limits and failure propagation. Engine builds fresh stores per
 * test, saves the shared contract, and passes one options object to the executor, the validator
 * and the engine. Ends and CallsChild generate minimal documents: a start and one outcome, or a
 * start, a sub-ruleset call and an outcome. That way each test only varies what it checks.
 */
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Execution;
using Verdict.RuleEngine.Stubs;
using Verdict.RuleEngine.Validation;
using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.Tests;

public sealed class EngineTests
{
    /// <summary>
    /// Satisfies the shared contract; the cases that break it send their own input instead.
    /// </summary>
    private const string Valid = """{"amount":60,"country":"US"}""";

    /// <summary>
    /// The $$ raw string keeps single braces for JSON, and hard is written as a JSON boolean
    /// literal.
    /// </summary>
    private static RulesetDocument Ends(string code, string outcome = "pass", string id = "r", bool hard = false)
        => Fixtures.Doc($$"""
            {"type":"start","id":"s","inputs":["*"],"next":"o"},
            {"type":"outcome","id":"o","outcome":"{{outcome}}","hard":{{(hard ? "true" : "false")}},"reasonCode":"{{code}}"}
            """, id: id);

    /// <summary>
    /// The outcome's reason code comes from id; for example r gives R_OK, which the depth test
    /// expects.
    /// </summary>
    private static RulesetDocument CallsChild(string id, string childRef, string then = "o")
        => Fixtures.Doc($$"""
            {"type":"start","id":"s","inputs":["*"],"next":"sub"},
            {"type":"subRuleset","id":"sub","rulesetRef":"{{childRef}}","outputAs":"sub","next":"{{then}}"},
            {"type":"outcome","id":"o","outcome":"pass","reasonCode":"{{id.ToUpperInvariant()}}_OK"}
            """, id: id);

    private static (DefaultRuleEngine Engine, InMemoryRulesetStore Store) Engine(RuleEngineOptions? options, params RulesetVersionRecord[] records)
    {
        options ??= new RuleEngineOptions();
        var store = new InMemoryRulesetStore();
        foreach (var record in records)
            store.Add(record);
        var contracts = new InMemoryContractSchemaStore();
        // The helper is synchronous, so the contract save is awaited by blocking on its task.
        contracts.SaveAsync(Fixtures.Contract, default).GetAwaiter().GetResult();
        // The same options reach the executor, validator and engine, so limits such as
        // MaxSubRulesetDepth and the persistence flags apply consistently.
        var engine = new DefaultRuleEngine(store, contracts, new InMemoryConnectorDefinitionStore(),
            new RulesetExecutor(options: options), new RulesetValidator(options: options), options);
        return (engine, store);
    }

    /// <summary>
    /// Every request targets ruleset r with fixed correlation and actor values, which the
    /// persistence assertions read back.
    /// </summary>
    private static Task<RulesetExecutionResult> Execute(DefaultRuleEngine engine, VersionSelector version,
        ExecutionMode mode = ExecutionMode.Production, string input = Valid)
        => engine.ExecuteAsync(new RulesetExecutionRequest
        {
            RulesetId = "r", Version = version, Input = Fixtures.Input(input), Mode = mode, CorrelationId = "corr-1", Actor = "alice",
        });

    [Fact]
    public async Task ExecuteAsync_LatestOrPinned_RunsSelectedVersionAndPersistsProductionTrace()
    {
        // Version 3 is a draft, so Latest in production resolves to version 2, while Pin(1) runs
        // version 1.
        var (engine, store) = Engine(null,
            Fixtures.Record(Ends("V1"), 1), Fixtures.Record(Ends("V2", "flag"), 2), Fixtures.Record(Ends("V3"), 3, RulesetState.Draft));

        var latest = await Execute(engine, VersionSelector.Latest);
        var pinned = await Execute(engine, VersionSelector.Pin(1));

        Assert.Equal((2, "V2"), (latest.Version, latest.FiredOutcomes[0].ReasonCode));
        Assert.Equal((1, "V1"), (pinned.Version, pinned.FiredOutcomes[0].ReasonCode));
        Assert.Single(latest.Trace.DecisionSnapshots!);
        // Both production runs persisted a trace; the first stored trace belongs to the Latest run
        // and is the same object that run returned.
        var trace = store.Traces[0];
        Assert.Equal(2, store.Traces.Count);
        Assert.Equal(("r", 2, RuleOutcome.Flag, "corr-1", ExecutionMode.Production),
            (trace.RulesetId, trace.Version, trace.Outcome, trace.CorrelationId, trace.Mode));
        Assert.Same(latest.Trace, trace.Trace);
    }

    /// <summary>
    /// Published runs in production either way; deprecated runs only when pinned; draft runs only
    /// in sandbox; archived is refused even when pinned in sandbox.
    /// </summary>
    [Theory]
    [InlineData(RulesetState.Published, ExecutionMode.Production, false, true)]
    [InlineData(RulesetState.Deprecated, ExecutionMode.Production, true, true)]
    [InlineData(RulesetState.Deprecated, ExecutionMode.Production, false, false)]
    [InlineData(RulesetState.Draft, ExecutionMode.Production, true, false)]
    [InlineData(RulesetState.Draft, ExecutionMode.Sandbox, true, true)]
    [InlineData(RulesetState.Archived, ExecutionMode.Sandbox, true, false)]
    public void IsExecutable_ByStateModeAndSelector(RulesetState state, ExecutionMode mode, bool pinned, bool executable)
        => Assert.Equal(executable, DefaultRuleEngine.IsExecutable(state, mode, pinned ? VersionSelector.Pin(1) : VersionSelector.Latest));

    [Theory]
    [InlineData(RulesetState.Draft, ExecutionMode.Production)]
    [InlineData(RulesetState.Archived, ExecutionMode.Sandbox)]
    [InlineData(null, ExecutionMode.Sandbox)]
    public async Task ExecuteAsync_IneligibleOrMissingVersion_ThrowsRulesetNotFound(RulesetState? state, ExecutionMode mode)
    {
        // Without a state no record is stored; in either case the request must fail before any
        // trace or test run is saved.
        var (engine, store) = state is { } s ? Engine(null, Fixtures.Record(Ends("X"), 1, s)) : Engine(null);

        await Assert.ThrowsAsync<RulesetNotFoundException>(() => Execute(engine, VersionSelector.Pin(1), mode));
        Assert.Empty(store.Traces);
        Assert.Empty(store.TestRuns);
    }

    /// <summary>
    /// In these rows sandbox runs write no trace; a test run is saved only when
    /// PersistSandboxTestRuns is on, and production with PersistProductionTraces off saves nothing.
    /// </summary>
    [Theory]
    [InlineData(ExecutionMode.Sandbox, true, 0, 1)]
    [InlineData(ExecutionMode.Sandbox, false, 0, 0)]
    [InlineData(ExecutionMode.Production, false, 0, 0)]
    public async Task ExecuteAsync_Persistence_FollowsModeAndOption(ExecutionMode mode, bool persist, int traces, int runs)
    {
        var options = new RuleEngineOptions { PersistProductionTraces = persist, PersistSandboxTestRuns = persist };
        var (engine, store) = Engine(options, Fixtures.Record(Ends("V1"), 1));

        await Execute(engine, VersionSelector.Pin(1), mode);

        Assert.Equal((traces, runs), (store.Traces.Count, store.TestRuns.Count));
        if (runs == 1)
        {
            var run = store.TestRuns[0];
            Assert.Equal(("r", 1, "alice"), (run.RulesetId, run.Version, run.CreatedBy));
            // The stored input serializes back to exactly the request text.
            Assert.Equal(Valid, run.Input.ToJsonString());
        }
    }

    [Fact]
    public async Task ValidateAndExecuteAsync_SwitchWithoutDefault_EndsTheBranchWhenNoCaseMatches()
    {
        // Country is US, the only case is DE and there is no default, so the switch has nowhere to
        // go.
        var doc = Fixtures.Doc("""
            {"type":"start","id":"s","inputs":["*"],"next":"sw"},
            {"type":"switch","id":"sw","field":"country","cases":{"DE":"o"}},
            {"type":"outcome","id":"o","outcome":"flag","reasonCode":"DE"}
            """);
        var (engine, _) = Engine(null, Fixtures.Record(doc, 1));

        var report = engine.Validate(doc, Fixtures.Contract);
        var result = await Execute(engine, VersionSelector.Pin(1));

        Assert.True(report.IsValid);
        // The validator accepts a switch without a default; at run time the NoOutcome reason code
        // fires and the trace stops at the switch.
        Assert.Equal(ExecutionReasonCodes.NoOutcome, Assert.Single(result.FiredOutcomes).ReasonCode);
        Assert.Equal(["s", "sw"], result.Trace.Steps.Select(s => s.NodeId));
    }

    [Fact]
    public async Task ExecuteAsync_InputBreaksContract_ThrowsBeforeRunningOrPersisting()
    {
        var (engine, store) = Engine(null, Fixtures.Record(Ends("V1"), 1));

        var ex = await Assert.ThrowsAsync<InputValidationException>(
            () => Execute(engine, VersionSelector.Pin(1), ExecutionMode.Sandbox, """{"amount":"x","country":"FR"}"""));

        Assert.Equal("c@v1", ex.ContractRef);
        Assert.Equal(["amount:Input.Type", "country:Input.AllowedValue"], ex.Findings.Select(f => f.Path + ":" + f.Code));
        Assert.Empty(store.TestRuns);
    }

    [Fact]
    public async Task ExecuteAsync_SubRuleset_RunsChildOnMappedInputAndExposesItsResult()
    {
        // The child adds amount to the risk accumulator, then flags any amount above 100.
        var child = Fixtures.Doc("""
            {"type":"start","id":"s","inputs":["*"],"next":"sc"},
            {"type":"score","id":"sc","accumulator":"risk","delta":{"kind":"field","path":"amount"},"next":"c"},
            {"type":"condition","id":"c","expr":{"kind":"operation","op":">","args":[{"kind":"field","path":"amount"},{"kind":"literal","value":100}]},"onTrue":"big","onFalse":"small"},
            {"type":"outcome","id":"big","outcome":"flag","reasonCode":"BIG"},
            {"type":"outcome","id":"small","outcome":"pass","reasonCode":"SMALL"}
            """, id: "child");
        // The parent doubles amount and forces country to DE; the input 60 becomes 120, so the
        // child scores 120, fires BIG, and the parent reads sub.outcome as FLAG.
        var parent = Fixtures.Doc("""
            {"type":"start","id":"s","inputs":["*"],"next":"sub"},
            {"type":"subRuleset","id":"sub","rulesetRef":"child@v1","outputAs":"sub","next":"chk",
             "inputMap":{"amount":{"kind":"operation","op":"mul","args":[{"kind":"field","path":"amount"},{"kind":"literal","value":2}]},
                         "country":{"kind":"literal","value":"DE"}}},
            {"type":"condition","id":"chk","expr":{"kind":"operation","op":"==","args":[{"kind":"field","path":"sub.outcome"},{"kind":"literal","value":"FLAG"}]},"onTrue":"f","onFalse":"p"},
            {"type":"outcome","id":"f","outcome":"flag","reasonCode":"CHILD_FLAG","reasonText":"{sub.score} {sub.reasonCodes}"},
            {"type":"outcome","id":"p","outcome":"pass","reasonCode":"OK"}
            """);
        var (engine, _) = Engine(null, Fixtures.Record(parent), Fixtures.Record(child));

        var result = await Execute(engine, VersionSelector.Latest);

        var fired = Assert.Single(result.FiredOutcomes);
        // The placeholders render the child's score and its reason codes as a JSON array.
        Assert.Equal(("CHILD_FLAG", "120 [\"BIG\"]"), (fired.ReasonCode, fired.ReasonText));
        Assert.Equal((RuleOutcome.Flag, false), (result.Outcome, result.HardFail));
        // The parent has no score node, so its own score is null even though the child scored.
        Assert.Null(result.Score);
        Assert.Equal("FLAG hardFail=false score=120 reasons=[BIG]", result.Trace.Steps.Single(s => s.NodeId == "sub").ResolvedText);
        // Child steps are traced under the sub-ruleset node id as a prefix, and each level adds a
        // decision snapshot, the parent's with an empty prefix.
        Assert.Contains(result.Trace.Steps, s => s.NodeId == "sub/big");
        Assert.Equal(["", "sub/"], result.Trace.DecisionSnapshots!.Select(s => s.NodePrefix));
    }

    /// <summary>
    /// r calls child, which calls grand, so there are two nested levels. A depth limit of 2 allows
    /// both and r ends at R_OK. A limit of 1 refuses the deeper call, and the run hard-fails with
    /// SUB_RULESET_DEPTH_EXCEEDED as the only fired outcome.
    /// </summary>
    [Theory]
    [InlineData(2, "R_OK", false)]
    [InlineData(1, "SUB_RULESET_DEPTH_EXCEEDED", true)]
    public async Task ExecuteAsync_NestedSubRulesets_RefusedPastMaxDepth(int maxDepth, string code, bool hard)
    {
        var (engine, _) = Engine(new RuleEngineOptions { MaxSubRulesetDepth = maxDepth },
            Fixtures.Record(CallsChild("r", "child@v1")), Fixtures.Record(CallsChild("child", "grand@v1")),
            Fixtures.Record(Ends("G", id: "grand")));

        var result = await Execute(engine, VersionSelector.Latest);

        var fired = Assert.Single(result.FiredOutcomes);
        Assert.Equal((code, hard), (fired.ReasonCode, result.HardFail));
        Assert.Equal(hard ? RuleOutcome.Fail : RuleOutcome.Pass, result.Outcome);
    }

    [Theory]
    [InlineData(RulesetState.Published, "SUB_RULESET_HARD_FAIL")]
    [InlineData(RulesetState.Draft, "SUB_RULESET_ERROR")]
    [InlineData(null, "SUB_RULESET_ERROR")]
    public async Task ExecuteAsync_ChildHardFailsOrIsUnavailable_HardFailsParent(RulesetState? childState, string code)
    {
        // A published child that hard-fails yields SUB_RULESET_HARD_FAIL; a draft child, which is
        // not executable, and a missing child both yield SUB_RULESET_ERROR. In every row the
        // outcome is attributed to node sub and hard-fails the parent.
        var records = new List<RulesetVersionRecord> { Fixtures.Record(CallsChild("r", "child@v1")) };
        if (childState is { } state)
            records.Add(Fixtures.Record(Ends("CHILD_HARD", "fail", "child", hard: true), 1, state));
        // The spread turns the list into the params array that Engine expects.
        var (engine, _) = Engine(null, [.. records]);

        var result = await Execute(engine, VersionSelector.Latest);

        var fired = Assert.Single(result.FiredOutcomes);
        Assert.Equal(("sub", code, true), (fired.NodeId, fired.ReasonCode, fired.Hard));
        Assert.Equal((RuleOutcome.Fail, true), (result.Outcome, result.HardFail));
    }
}
