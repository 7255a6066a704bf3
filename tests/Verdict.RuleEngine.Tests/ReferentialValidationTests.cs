/*
 * Runs the engine's asynchronous validation of a top-level ruleset "top" against in-memory
 * contract, connector and ruleset stores, and checks which RS04x and RS05x findings land on which
 * nodes. The helpers build node JSON by string interpolation. Engine seeds connectors in
 * Published, Draft and Deprecated states, plus child rulesets that are valid, unpublished, nested,
 * or that call back into "top" or into themselves. Each test compares sorted "code severity @node"
 * strings, so finding order does not matter.
 */
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;
using Verdict.RuleEngine.Execution;
using Verdict.RuleEngine.Stubs;
using Verdict.RuleEngine.Validation;
using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.Tests;

public sealed class ReferentialValidationTests
{
    private const string Pass = """{"type":"outcome","id":"p","outcome":"pass","reasonCode":"OK"}""";

    private static readonly ContractSchema KidContract = ContractSchema.Create("k", 1,
        [new ContractField("total", FieldType.Number), new ContractField("region", FieldType.String)]);

    private static string F(string path) => $$"""{"kind":"field","path":"{{path}}"}""";

    private static string Start(string next) => $$"""{"type":"start","id":"s","inputs":["amount","country"],"next":"{{next}}"}""";

    /// <summary>
    /// Output is stored under the node id plus "out", so check "k" is read back through fields such
    /// as "kout.rowFound".
    /// </summary>
    private static string Check(string id, string connector, string operation, string inputMap, string next)
        => $$"""{"type":"connectorCheck","id":"{{id}}","connectorRef":"{{connector}}","operation":"{{operation}}","inputMap":{{{inputMap}}},"outputAs":"{{id}}out","onSuccess":"{{next}}"}""";

    /// <summary>
    /// When inputMap is null, both the key and its trailing comma are left out, so the node has no
    /// inputMap property at all.
    /// </summary>
    private static string Sub(string id, string ruleset, string? inputMap, string next)
        => $$"""{"type":"subRuleset","id":"{{id}}","rulesetRef":"{{ruleset}}",{{(inputMap is null ? "" : $"\"inputMap\":{{{inputMap}}},")}}"outputAs":"{{id}}out","next":"{{next}}"}""";

    /// <summary>
    /// The caller's extra nodes go between start and the pass outcome and must end with their own
    /// comma.
    /// </summary>
    private static string Child(string inputs = "", string next = "p", string extra = "")
        => $$"""{"type":"start","id":"s","inputs":[{{inputs}}],"next":"{{next}}"},{{extra}}{{Pass}}""";

    /// <summary>
    /// Every connector built here has the same single "lookup" operation, which takes string id and
    /// country and returns a string name; only the id and the state vary.
    /// </summary>
    private static ConnectorVersionRecord Connector(string id, RulesetState state) => new()
    {
        ConnectorId = id,
        Version = 1,
        State = state,
        Definition = new ConnectorDefinition
        {
            Id = id,
            Kind = ConnectorKind.Db,
            Operations =
            [
                new DbOperation
                {
                    Name = "lookup",
                    CommandText = "select name from customers where id = @id and country = @country",
                    Parameters = [new ConnectorParameter("id", FieldType.String), new ConnectorParameter("country", FieldType.String)],
                    Outputs = [new ConnectorOutput("name", FieldType.String)],
                },
            ],
        },
    };

    /// <summary>
    /// One options instance feeds the executor, the validator and the engine, so maxDepth limits
    /// sub-ruleset nesting in all three. "loop" calls "top", the id that every ValidateAsync
    /// document gets, and "self" calls itself.
    /// </summary>
    private static IRuleEngine Engine(int maxDepth = 3)
    {
        var contracts = new InMemoryContractSchemaStore();
        contracts.SaveAsync(Fixtures.Contract, CancellationToken.None).Wait();
        contracts.SaveAsync(KidContract, CancellationToken.None).Wait();
        var connectors = new InMemoryConnectorDefinitionStore()
            .Add(Connector("db", RulesetState.Published))
            .Add(Connector("draft", RulesetState.Draft))
            .Add(Connector("old", RulesetState.Deprecated));
        var rulesets = new InMemoryRulesetStore()
            .Add(Fixtures.Record(Fixtures.Doc(Child(inputs: "\"total\""), id: "kid", contract: "k@v1")))
            .Add(Fixtures.Record(Fixtures.Doc(Child(), id: "pending"), state: RulesetState.Draft))
            .Add(Fixtures.Record(Fixtures.Doc(Child(next: "x", extra: Sub("x", "kid@v1", null, "p") + ","), id: "mid")))
            .Add(Fixtures.Record(Fixtures.Doc(Child(next: "x", extra: Sub("x", "top@v1", null, "p") + ","), id: "loop")))
            .Add(Fixtures.Record(Fixtures.Doc(Child(next: "x", extra: Sub("x", "self@v1", null, "p") + ","), id: "self")));
        var options = new RuleEngineOptions { MaxSubRulesetDepth = maxDepth };
        return new DefaultRuleEngine(rulesets, contracts, connectors,
            new RulesetExecutor(connectors: new InMemoryConnectorRegistry(), options: options),
            new RulesetValidator(options: options), options);
    }

    private static Task<ValidationReport> ValidateAsync(string nodes, int maxDepth = 3)
        => Engine(maxDepth).ValidateAsync(Fixtures.Doc(nodes, id: "top"), Fixtures.Contract);

    /// <summary>
    /// A null NodeId prints as a bare "@".
    /// </summary>
    private static string[] Show(IEnumerable<ValidationFinding> findings)
        => [.. findings.Select(f => $"{f.Code} {f.Severity} @{f.NodeId}").Order(StringComparer.Ordinal)];

    [Fact]
    public async Task ValidateAsync_ResolvedReferences_ReportsNothing()
    {
        // Here id takes the string field country and kid's declared input total takes amount.
        // kout.rowFound is accepted even though lookup declares only name as an output.
        var report = await ValidateAsync($$"""
            {{Start("k")}},
            {{Check("k", "db@v1", "lookup", $"\"id\":{F("country")},\"country\":{F("country")}", "c")}},
            {"type":"condition","id":"c","expr":{{F("kout.rowFound")}},"onTrue":"sub","onFalse":"p"},
            {{Sub("sub", "kid@v1", $"\"total\":{F("amount")}", "p")}},
            {{Pass}}
            """);

        Assert.Empty(report.Findings);
    }

    [Fact]
    public async Task ValidateAsync_ConnectorFaults_AreReportedOnTheirNodes()
    {
        var good = $"\"id\":{F("country")},\"country\":{F("country")}";
        // k1 omits id, feeds the number amount into the string parameter country, and adds a
        // parameter extra that the operation lacks; each fault must give its own error on k1. The
        // other checks hit an unknown connector, a draft one, a deprecated one and an unknown
        // operation.
        var report = await ValidateAsync($$"""
            {{Start("k1")}},
            {{Check("k1", "db@v1", "lookup", $"\"country\":{F("amount")},\"extra\":{F("country")}", "k2")}},
            {{Check("k2", "gone@v1", "lookup", good, "k3")}},
            {{Check("k3", "draft@v1", "lookup", good, "k4")}},
            {{Check("k4", "old@v1", "lookup", good, "k5")}},
            {{Check("k5", "db@v1", "nosuch", good, "c")}},
            {"type":"condition","id":"c","expr":{"kind":"operation","op":"==","args":[{{F("k1out.nosuch")}},{{F("k4out.name")}}]},"onTrue":"p","onFalse":"p"},
            {{Pass}}
            """);

        // The deprecated connector yields only a warning. c is flagged once, for k1out.nosuch,
        // while k4out.name resolves.
        Assert.Equal(
        [
            "RS041 Error @k2", "RS042 Error @k3", "RS043 Error @k5", "RS044 Error @k1", "RS045 Error @k1",
            "RS046 Error @k1", "RS047 Error @c", "RS078 Warning @k4",
        ], Show(report.Findings));
    }

    [Fact]
    public async Task ValidateAsync_SubRulesetFaults_AreReportedOnTheirNodes()
    {
        // With maxDepth 1, d fails because mid itself calls kid, one level deeper than allowed. c
        // maps an input bogus that kid's start does not declare.
        var report = await ValidateAsync($$"""
            {{Start("a")}},
            {{Sub("a", "nope@v1", null, "b")}},
            {{Sub("b", "pending@v1", null, "c")}},
            {{Sub("c", "kid@v1", $"\"total\":{F("amount")},\"bogus\":{F("amount")}", "d")}},
            {{Sub("d", "mid@v1", null, "p")}},
            {{Pass}}
            """, maxDepth: 1);

        Assert.Equal(["RS051 Error @a", "RS052 Error @b", "RS053 Error @d", "RS055 Error @c"], Show(report.Findings));
    }

    [Fact]
    public async Task ValidateAsync_RecursiveComposition_IsRS054OnTheTopLevelNode()
    {
        var report = await ValidateAsync($"{Start("x")},{Sub("x", "loop@v1", null, "y")},{Sub("y", "self@v1", null, "p")},{Pass}");

        // The cycles are reported on the calling nodes in the validated document, not on nodes
        // inside the child rulesets.
        Assert.Equal(["RS054 Error @x", "RS054 Error @y"], Show(report.Findings));
    }
}
