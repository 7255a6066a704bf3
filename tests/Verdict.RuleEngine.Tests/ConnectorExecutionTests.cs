/*
 * Runs a small ruleset through RulesetExecutor whose key node is a connectorCheck calling the
 * lookup operation of db@v1. The tests check the trace, warnings, fired outcomes and call count
 * for success, failures with each error behavior, timeouts, an unresolvable connector, a forced
 * flag and redaction. Run builds the document with the error behavior, retry count, timeout,
 * parameter expression and success target spliced in, and returns the result plus the trace step
 * of node cc. Probe acts as both registry and connector, so it records every parameter set it
 * receives and the timeout it was handed.
 */
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Execution;
using Verdict.RuleEngine.Stubs;

namespace Verdict.RuleEngine.Tests;

public sealed class ConnectorExecutionTests
{
    private const string Country = """{"kind":"field","path":"country"}""";

    /// <summary>
    /// Defaults are no retries and no node timeout; a null timeoutMs is written as the JSON literal
    /// null, so the node relies on the engine's configured default.
    /// </summary>
    private static async Task<(RulesetExecutionResult Result, TraceStep Step)> Run(IConnectorRegistry registry, string behavior,
        int retry = 0, int? timeoutMs = null, string param = Country, string onSuccess = "ok",
        RuleEngineOptions? options = null, RedactionProfile? redaction = null)
    {
        // The $$ raw string makes double braces the interpolation holes, leaving single braces for
        // JSON and for the {out.tier} placeholder in the reason text. Both outcomes are pass, so
        // any fail or flag in a result comes from connector handling; ERR_PATH marks that the
        // error branch was taken.
        var nodes = $$"""
            {"type":"start","id":"s","inputs":["*"],"next":"cc"},
            {"type":"connectorCheck","id":"cc","connectorRef":"db@v1","operation":"lookup","inputMap":{"country":{{param}}},
             "outputAs":"out","onSuccess":"{{onSuccess}}","onError":"err","onErrorBehavior":"{{behavior}}","retryCount":{{retry}},
             "timeoutMs":{{timeoutMs?.ToString() ?? "null"}}},
            {"type":"condition","id":"found","expr":{"kind":"field","path":"out.rowFound"},"onTrue":"ok","onFalse":"err"},
            {"type":"outcome","id":"ok","outcome":"pass","reasonCode":"OK","reasonText":"tier {out.tier}"},
            {"type":"outcome","id":"err","outcome":"pass","reasonCode":"ERR_PATH"}
            """;
        // The evaluateAll strategy lets several outcomes fire, which is why error cases expect
        // both CONNECTOR_ERROR and ERR_PATH.
        var result = await new RulesetExecutor(connectors: registry, options: options).ExecuteAsync(new ExecutionPlan
        {
            Document = Fixtures.Doc(nodes, "evaluateAll"),
            Version = 1,
            Input = Fixtures.Input("""{"amount":5,"country":"US"}"""),
            Mode = ExecutionMode.Production,
            Redaction = redaction ?? RedactionProfile.Empty,
        });
        // Single throws unless cc was traced exactly once, so retries must be recorded inside one
        // step as an attempt count.
        return (result, result.Trace.Steps.Single(s => s.NodeId == "cc"));
    }

    /// <summary>
    /// Reason codes are joined in firing order, so the expected strings also fix that order.
    /// </summary>
    private static string Codes(RulesetExecutionResult result) => string.Join(",", result.FiredOutcomes.Select(f => f.ReasonCode));

    [Fact]
    public async Task ConnectorCheck_Success_PublishesOutputsForLaterNodesAndTracesTheCall()
    {
        var registry = new InMemoryConnectorRegistry()
            .AddRows(new ConnectorRef("db", 1), "lookup", new JsonObject { ["country"] = "US", ["tier"] = "gold" });

        // onSuccess points at the found condition, so reaching OK also proves rowFound was
        // published as true.
        var (result, step) = await Run(registry, "fail", onSuccess: "found");

        Assert.Equal(RuleOutcome.Pass, result.Outcome);
        Assert.Equal(("OK", "tier gold"), (result.FiredOutcomes[0].ReasonCode, result.FiredOutcomes[0].ReasonText));
        Assert.Single(result.FiredOutcomes);
        Assert.Equal("db@v1.lookup(country)", step.ExpressionText);
        // The stored row supplies country and tier, and rowFound is appended after them, in the
        // order the resolved text lists.
        Assert.Equal("ok: out.country=\"US\", out.tier=\"gold\", out.rowFound=true", step.ResolvedText);
        Assert.Equal(("ok", 1), (step.Connector!.Status, step.Connector.Attempts));
        Assert.Equal("""{"country":"US"}""", step.Connector.Request.ToJsonString());
    }

    /// <summary>
    /// Probe fails its first failures calls, and retry 2 allows up to three attempts. For example,
    /// retryThenFlag with 2 failures fails twice, succeeds on the third attempt and ends at OK with
    /// no warning, while 99 failures exhausts all three attempts and flags. In these rows fail,
    /// flag and passWithWarning stop after one attempt, and passWithWarning follows the success
    /// path with only a warning.
    /// </summary>
    [Theory]
    [InlineData("fail", 99, "CONNECTOR_ERROR,ERR_PATH", RuleOutcome.Fail, 1, true)]
    [InlineData("flag", 99, "CONNECTOR_ERROR,ERR_PATH", RuleOutcome.Flag, 1, true)]
    [InlineData("retryThenFlag", 99, "CONNECTOR_ERROR,ERR_PATH", RuleOutcome.Flag, 3, true)]
    [InlineData("retryThenFlag", 2, "OK", RuleOutcome.Pass, 3, false)]
    [InlineData("passWithWarning", 99, "OK", RuleOutcome.Pass, 1, true)]
    public async Task ConnectorCheck_OnErrorBehavior_DecidesAttemptsOutcomeAndPath(string behavior, int failures, string codes,
        RuleOutcome outcome, int attempts, bool warned)
    {
        var probe = new Probe(failures);

        var (result, step) = await Run(probe, behavior, retry: 2);

        Assert.Equal(codes, Codes(result));
        Assert.Equal((outcome, false), (result.Outcome, result.HardFail));
        Assert.Equal(attempts, probe.Calls.Count);
        Assert.Equal(attempts, step.Connector!.Attempts);
        // The expected warning text carries the attempt count and the connector's own error
        // message.
        Assert.Equal(warned, result.Trace.Warnings.Contains($"cc: connector db@v1/lookup failed after {attempts} attempt(s): boom"));
    }

    /// <summary>
    /// Rows: a 50 ms node timeout is used as given; a 60000 ms node timeout is capped to the 40 ms
    /// maximum; with no node timeout the 30 ms default applies. Each value is checked both in the
    /// traced error text and in the timeout the connector received.
    /// </summary>
    [Theory]
    [InlineData(50, 5000, 30000, 50)]
    [InlineData(60000, 5000, 40, 40)]
    [InlineData(null, 30, 30000, 30)]
    public async Task ConnectorCheck_SlowConnector_TimesOutAfterNodeDefaultOrCappedTimeout(int? timeoutMs, int defaultMs, int maxMs, int expectedMs)
    {
        // A hanging probe waits until its token is cancelled, so only the engine's timeout ends
        // the call.
        var probe = new Probe(hang: true);
        var options = new RuleEngineOptions
        {
            DefaultConnectorTimeout = TimeSpan.FromMilliseconds(defaultMs),
            MaxConnectorTimeout = TimeSpan.FromMilliseconds(maxMs),
        };

        var (result, step) = await Run(probe, "flag", timeoutMs: timeoutMs, options: options);

        Assert.Equal("CONNECTOR_ERROR,ERR_PATH", Codes(result));
        Assert.Equal(("timeout", $"Connector call timed out after {expectedMs} ms."), (step.Connector!.Status, step.Connector.Error));
        Assert.Equal(TimeSpan.FromMilliseconds(expectedMs), probe.Timeout);
    }

    [Fact]
    public async Task ConnectorCheck_UnresolvableConnector_TakesErrorPathWithoutRetrying()
    {
        // An empty registry cannot resolve db@v1; although the behavior is retryThenFlag with two
        // retries, only one attempt is recorded and the outcome is still Flag.
        var (result, step) = await Run(new InMemoryConnectorRegistry(), "retryThenFlag", retry: 2);

        Assert.Equal(RuleOutcome.Flag, result.Outcome);
        Assert.Equal("CONNECTOR_ERROR,ERR_PATH", Codes(result));
        Assert.Equal(("unresolved", 1, "Connector db@v1 is not registered."),
            (step.Connector!.Status, step.Connector.Attempts, step.Connector.Error));
    }

    [Fact]
    public async Task ConnectorCheck_ForceFlag_FiresConnectorFlagAndFollowsSuccess()
    {
        // ForceFlag on a successful result makes the fail behavior irrelevant; CONNECTOR_FLAG
        // fires first and the success branch still reaches OK.
        var (result, _) = await Run(new Probe(forceFlag: true), "fail");

        Assert.Equal(RuleOutcome.Flag, result.Outcome);
        Assert.Equal("CONNECTOR_FLAG,OK", Codes(result));
        Assert.Contains("cc: connector requested a FLAG.", result.Trace.Warnings);
    }

    /// <summary>
    /// A rule may name the input field or the connector-qualified parameter
    /// connector:db@v1:country; the third row computes the value through toUpper, and the mask
    /// still applies to the traced parameter.
    /// </summary>
    [Theory]
    [InlineData(Country, "country")]
    [InlineData(Country, "connector:db@v1:country")]
    [InlineData("""{"kind":"function","name":"toUpper","args":[{"kind":"field","path":"country"}]}""", "country")]
    public async Task ConnectorCheck_RedactionRule_MasksTracedRequestButSendsRealValue(string param, string rule)
    {
        var probe = new Probe();

        var (_, step) = await Run(probe, "fail", param: param,
            redaction: new([new RedactionRule(rule, RedactionStrategy.Mask)]));

        // Only the traced copy of the request is masked; the parameters the probe recorded keep
        // the real value.
        Assert.Equal("***", step.Connector!.Request["country"]!.GetValue<string>());
        Assert.Equal("US", Assert.Single(probe.Calls)["country"].GetValue<string>());
    }

    /// <summary>
    /// The primary-constructor parameters set the behavior: failures is how many leading calls
    /// fail, hang blocks until cancellation, and forceFlag marks successful results.
    /// </summary>
    private sealed class Probe(int failures = 0, bool hang = false, bool forceFlag = false) : IConnector, IConnectorRegistry
    {
        public List<IReadOnlyDictionary<string, JsonValue>> Calls { get; } = [];

        public TimeSpan? Timeout { get; private set; }

        public ConnectorKind Kind => ConnectorKind.Db;

        /// <summary>
        /// Returns itself for any reference, so resolution never fails when a Probe is the
        /// registry.
        /// </summary>
        public Task<IConnector> ResolveAsync(ConnectorRef @ref, ExecutionMode mode, CancellationToken ct) => Task.FromResult<IConnector>(this);

        public async Task<ConnectorResult> InvokeAsync(string operation, IReadOnlyDictionary<string, JsonValue> parameters,
            ConnectorInvocationContext ctx, CancellationToken ct)
        {
            Calls.Add(parameters);
            Timeout = ctx.Timeout;
            if (hang)
                await Task.Delay(System.Threading.Timeout.Infinite, ct);
            // Calls.Count already includes the current call, so with failures 2 the first and
            // second calls fail and the third succeeds.
            return Calls.Count <= failures
                ? new ConnectorResult { Success = false, Outputs = [], Status = "error", Error = "boom" }
                : new ConnectorResult { Success = true, Outputs = new JsonObject { ["tier"] = "gold" }, Status = "ok", ForceFlag = forceFlag };
        }
    }
}
