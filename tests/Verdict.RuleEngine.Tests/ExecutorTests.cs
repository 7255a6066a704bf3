/*
 * Runs RulesetExecutor end to end. Each test writes node JSON with the small helpers, Fixtures
 * turns it into a document, and Run wraps it in an ExecutionPlan for production mode against the
 * shared contract. Assertions then read the aggregated outcome, fired outcomes, score,
 * accumulators, route hints, trace steps and warnings. Strategy, node budget, redaction and
 * snapshot capture vary per test through Run's optional parameters. Aggregate is also called
 * directly with hand-built FiredOutcome lists.
 */
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Execution;

namespace Verdict.RuleEngine.Tests;

public sealed class ExecutorTests
{
    /// <summary>
    /// The start node accepts every input ("*") and always continues to "n1", so tests that use it
    /// must name their first real node n1.
    /// </summary>
    private const string Start = """{"type":"start","id":"s","inputs":["*"],"next":"n1"}""";
    /// <summary>
    /// Shared pass outcome with id "p" and reason code OK, used as the plain success target.
    /// </summary>
    private const string Pass = """{"type":"outcome","id":"p","outcome":"pass","reasonCode":"OK"}""";

    /// <summary>
    /// The path is spliced in without escaping, so it must not contain quotes.
    /// </summary>
    private static string F(string path) => $$"""{"kind":"field","path":"{{path}}"}""";

    /// <summary>
    /// The JSON is inserted as given, so a string literal needs its own quotes, e.g. L("\"US\"").
    /// </summary>
    private static string L(string json) => $$"""{"kind":"literal","value":{{json}}}""";

    /// <summary>
    /// Joins already-built argument JSON with commas; Op("div", F("amount"), L("100")) gives a
    /// two-argument division.
    /// </summary>
    private static string Op(string op, params string[] args) => $$"""{"kind":"operation","op":"{{op}}","args":[{{string.Join(",", args)}}]}""";

    private static RedactionProfile Mask(string path) => new([new RedactionRule(path, RedactionStrategy.Mask)]);

    /// <summary>
    /// A new executor per call keeps per-test options apart. A null redaction becomes
    /// RedactionProfile.Empty, and Version is fixed at 1, which the snapshot assertion relies on.
    /// </summary>
    private static Task<RulesetExecutionResult> Run(string nodes, string input = """{"amount":10,"country":"US"}""",
        string strategy = "firstMatch", RuleEngineOptions? options = null, RedactionProfile? redaction = null, bool snapshots = false)
        => new RulesetExecutor(options: options).ExecuteAsync(new ExecutionPlan
        {
            Document = Fixtures.Doc(nodes, strategy),
            Version = 1,
            Input = Fixtures.Input(input),
            Mode = ExecutionMode.Production,
            Contract = Fixtures.Contract,
            Redaction = redaction ?? RedactionProfile.Empty,
            CaptureSnapshots = snapshots,
        });

    [Fact]
    public async Task ExecuteAsync_SetScoreRouteConditionOutcome_ReportsOutcomeScoreHintsTraceAndSnapshot()
    {
        // With amount 1500, n1 sets limit to 1000, n2 adds 1500 / 100 = 15 to risk, n3 records a
        // hint, and n4 finds 1500 > 1000, so control goes to "big" and never reaches "p".
        var nodes = string.Join(",", Start,
            $$"""{"type":"setVariable","id":"n1","name":"limit","expr":{{L("1000")}},"next":"n2"}""",
            $$"""{"type":"score","id":"n2","accumulator":"risk","delta":{{Op("div", F("amount"), L("100"))}},"next":"n3"}""",
            """{"type":"routeHint","id":"n3","hint":"manual-review","next":"n4"}""",
            $$"""{"type":"condition","id":"n4","expr":{{Op(">", F("amount"), """{"kind":"variable","name":"limit"}""")}},"onTrue":"big","onFalse":"p"}""",
            """{"type":"outcome","id":"big","outcome":"flag","reasonCode":"OVER","reasonText":"Amount {amount} over {vars.limit}, risk {accumulators.risk}"}""",
            Pass);

        // Snapshot capture is switched on so that DecisionSnapshots is filled.
        var result = await Run(nodes, """{"amount":1500,"country":"US"}""", snapshots: true);

        Assert.Equal((RuleOutcome.Flag, false), (result.Outcome, result.HardFail));
        var fired = Assert.Single(result.FiredOutcomes);
        // The placeholders read the end-of-run state: {amount} gives 1500, {vars.limit} gives 1000
        // and {accumulators.risk} gives 15.
        Assert.Equal(("big", "OVER", "Amount 1500 over 1000, risk 15"), (fired.NodeId, fired.ReasonCode, fired.ReasonText));
        // Risk is the only accumulator here, so Score and risk both read 15.
        Assert.Equal(15m, result.Score);
        Assert.Equal(15m, result.Accumulators["risk"]);
        Assert.Equal(["manual-review"], result.RouteHints);
        // The trace lists every visited node in order, including the start and the fired outcome.
        Assert.Equal(["s", "n1", "n2", "n3", "n4", "big"], result.Trace.Steps.Select(s => s.NodeId));
        // Steps[2] is n2; its resolved text shows the accumulator, the operands with their values
        // and the result after the arrow.
        Assert.Equal("risk += 1500 / 100 → 15", result.Trace.Steps[2].ResolvedText);
        var condition = result.Trace.Steps[4];
        // A field is shown as its bare value (1500), while a variable keeps its name with
        // "=value".
        Assert.Equal(("amount > vars.limit", "1500 > vars.limit=1000", true),
            (condition.ExpressionText, condition.ResolvedText, condition.BooleanResult));
        var snapshot = Assert.Single(result.Trace.DecisionSnapshots!);
        // "r" is Fixtures' default ruleset id, 1 comes from the plan, and the node prefix is
        // empty.
        Assert.Equal(("r", 1, ""), (snapshot.RulesetId, snapshot.Version, snapshot.NodePrefix));
        // The hash is taken from a freshly deserialized document with the same nodes, so only
        // content is compared, not object identity.
        Assert.Equal(DocumentHasher.ComputeHash(Fixtures.Doc(nodes)), snapshot.DocumentHash);
    }

    /// <summary>
    /// Rows cover a matching email, a non-matching one, a missing field and a masked matching one.
    /// The masked row still reaches "hit", so the switch matches on the raw value and only the
    /// trace text hides the case key.
    /// </summary>
    [Theory]
    [InlineData("a@x.io", false, "\"a@x.io\" → case a@x.io", "HIT")]
    [InlineData("b@x.io", false, "\"b@x.io\" → default", "MISS")]
    [InlineData(null, false, "null → default", "MISS")]
    [InlineData("a@x.io", true, "\"***\" → case (redacted)", "HIT")]
    public async Task ExecuteAsync_Switch_FollowsMatchedCaseOrDefaultAndHidesRedactedCase(string? email, bool mask, string resolved, string code)
    {
        var nodes = string.Join(",", Start,
            """{"type":"switch","id":"n1","field":"customer.email","cases":{"a@x.io":"hit"},"default":"miss"}""",
            """{"type":"outcome","id":"hit","outcome":"pass","reasonCode":"HIT"}""",
            """{"type":"outcome","id":"miss","outcome":"flag","reasonCode":"MISS"}""");
        // For the null row the customer object is left out entirely, and the trace then shows
        // "null → default".
        var input = email is null ? """{"amount":1,"country":"US"}""" : $$$"""{"amount":1,"country":"US","customer":{"email":"{{{email}}}"}}""";

        var result = await Run(nodes, input, redaction: mask ? Mask("customer.email") : null);

        Assert.Equal(code, Assert.Single(result.FiredOutcomes).ReasonCode);
        // Steps[1] is the switch, the first node after start.
        var step = result.Trace.Steps[1];
        Assert.Equal(("switch customer.email", resolved), (step.ExpressionText, step.ResolvedText));
    }

    [Theory]
    [InlineData("firstMatch", "A", RuleOutcome.Flag)]
    [InlineData("evaluateAll", "A,B", RuleOutcome.Fail)]
    public async Task ExecuteAsync_Strategy_FirstMatchStopsAtFirstOutcomeEvaluateAllWalksFanOut(string strategy, string codes, RuleOutcome outcome)
    {
        // Start fans out to "a" and "b". firstMatch stops after "a" and gives Flag; evaluateAll
        // fires both, and Fail outranks Flag.
        var nodes = """
            {"type":"start","id":"s","inputs":["*"],"next":["a","b"]},
            {"type":"outcome","id":"a","outcome":"flag","hard":true,"reasonCode":"A"},
            {"type":"outcome","id":"b","outcome":"fail","reasonCode":"B"}
            """;

        var result = await Run(nodes, strategy: strategy);

        Assert.Equal(codes, string.Join(",", result.FiredOutcomes.Select(f => f.ReasonCode)));
        Assert.Equal((outcome, false), (result.Outcome, result.HardFail));
        // Node "a" sets hard:true, yet the test expects Hard false on its fired record because its
        // outcome is a flag, not a fail.
        Assert.False(result.FiredOutcomes[0].Hard);
    }

    /// <summary>
    /// Each token is an outcome name, and a trailing "!" marks it hard. Fail outranks Flag, which
    /// outranks Pass. An empty list gives Pass. HardFail is true only when a hard Fail is present:
    /// "FAIL! FAIL" gives true, "FLAG! PASS" gives false.
    /// </summary>
    [Theory]
    [InlineData("", RuleOutcome.Pass, false)]
    [InlineData("PASS FLAG PASS", RuleOutcome.Flag, false)]
    [InlineData("FLAG FAIL PASS", RuleOutcome.Fail, false)]
    [InlineData("FAIL! FAIL", RuleOutcome.Fail, true)]
    [InlineData("FLAG! PASS", RuleOutcome.Flag, false)]
    public void Aggregate_FailOverFlagOverPass_HardOnlyFromHardFail(string fired, RuleOutcome outcome, bool hard)
    {
        // "FAIL!" is parsed as Fail with hard true; the node id and reason code are placeholders
        // shared by every entry.
        var outcomes = fired.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => new FiredOutcome("n", Enum.Parse<RuleOutcome>(t.TrimEnd('!'), ignoreCase: true), t.EndsWith('!'), "C", ""))
            .ToList();

        Assert.Equal((outcome, hard), RulesetExecutor.Aggregate(outcomes));
    }

    /// <summary>
    /// The path s, n1, n2, p is four visits. A budget of 4 lets "p" fire with OK; with 3, the
    /// fourth visit reports NODE_BUDGET_EXCEEDED instead.
    /// </summary>
    [Theory]
    [InlineData(4, "OK")]
    [InlineData(3, "NODE_BUDGET_EXCEEDED")]
    public async Task ExecuteAsync_NodeBudget_AllowsExactlyBudgetVisitsThenHardFails(int budget, string code)
    {
        var nodes = string.Join(",", Start,
            $$"""{"type":"setVariable","id":"n1","name":"x","expr":{{L("1")}},"next":"n2"}""",
            """{"type":"routeHint","id":"n2","hint":"h","next":"p"}""", Pass);

        var result = await Run(nodes, options: new RuleEngineOptions { NodeBudget = budget });

        var fired = Assert.Single(result.FiredOutcomes);
        // The fired record keeps the node id "p", the node whose visit went over the budget.
        Assert.Equal(("p", code), (fired.NodeId, fired.ReasonCode));
        Assert.Equal(code == "OK", result.Outcome == RuleOutcome.Pass);
        Assert.Equal(code != "OK", result.HardFail);
    }

    /// <summary>
    /// Three kinds of evaluation failure: a condition that yields a number instead of a boolean, a
    /// score delta read from a string field, and a division by zero.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"condition","id":"bad","expr":{"kind":"field","path":"amount"},"onTrue":"p","onFalse":"p"}""")]
    [InlineData("""{"type":"score","id":"bad","accumulator":"a","delta":{"kind":"field","path":"country"},"next":"p"}""")]
    [InlineData("""{"type":"setVariable","id":"bad","name":"x","expr":{"kind":"operation","op":"div","args":[{"kind":"field","path":"amount"},{"kind":"literal","value":0}]},"next":"p"}""")]
    public async Task ExecuteAsync_EvaluationError_HardFailsAndStopsSiblingTargets(string badNode)
    {
        // Start lists "bad" before "p". evaluateAll would normally visit both, so a single fired
        // outcome shows that the error stops the sibling targets too.
        var nodes = """{"type":"start","id":"s","inputs":["*"],"next":["bad","p"]},""" + badNode + "," + Pass;

        var result = await Run(nodes, strategy: "evaluateAll");

        Assert.Equal((RuleOutcome.Fail, true), (result.Outcome, result.HardFail));
        var fired = Assert.Single(result.FiredOutcomes);
        Assert.Equal(("bad", "EVALUATION_ERROR"), (fired.NodeId, fired.ReasonCode));
        // The reason text starts with the node id and then carries the evaluator's message.
        Assert.StartsWith("Evaluation error in node 'bad': ", fired.ReasonText);
    }

    [Fact]
    public async Task ExecuteAsync_ReasonText_RendersWithRunRedactionAndTracesBadPlaceholders()
    {
        var nodes = """{"type":"start","id":"s","inputs":["*"],"next":"o"},"""
            + """{"type":"outcome","id":"o","outcome":"pass","reasonCode":"OK","reasonText":"mail {customer.email} {amount /}"}""";

        // Only customer.email is masked; amount is rendered as is.
        var result = await Run(nodes, """{"amount":5,"country":"US","customer":{"email":"a@x.io"}}""", redaction: Mask("customer.email"));

        // The masked email renders as ***, and the unparseable placeholder stays in the text
        // verbatim.
        Assert.Equal("mail *** {amount /}", Assert.Single(result.FiredOutcomes).ReasonText);
        // Warnings are prefixed with the id of the outcome node that produced them.
        Assert.StartsWith("o: reasonText placeholder '{amount /}' cannot be parsed", Assert.Single(result.Trace.Warnings));
        // The last trace step shows the outcome in upper case, then the reason code and the
        // rendered text.
        Assert.Equal("PASS OK: mail *** {amount /}", result.Trace.Steps[^1].ResolvedText);
    }
}
