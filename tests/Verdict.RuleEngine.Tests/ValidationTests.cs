/*
 * Checks the engine's synchronous validation of single ruleset documents while its stores hold no
 * rulesets, contracts or connectors. The tests cover document shape, per-node fields, graph
 * structure, variable definition across branches, expression typing, reason-text placeholders and
 * lint warnings. Expression and node JSON come from small helpers, and Show turns findings into
 * sorted "code severity @node" strings so that tests compare sets regardless of order.
 */
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Execution;
using Verdict.RuleEngine.Stubs;
using Verdict.RuleEngine.Validation;

namespace Verdict.RuleEngine.Tests;

public sealed class ValidationTests
{
    /// <summary>
    /// Built once and shared by every test; its stores start empty.
    /// </summary>
    private static readonly IRuleEngine Engine = CreateEngine();

    private static IRuleEngine CreateEngine()
    {
        var options = new RuleEngineOptions();
        return new DefaultRuleEngine(new InMemoryRulesetStore(), new InMemoryContractSchemaStore(),
            new InMemoryConnectorDefinitionStore(),
            new RulesetExecutor(connectors: new InMemoryConnectorRegistry(), options: options),
            new RulesetValidator(options: options), options);
    }

    private static string F(string path) => $$"""{"kind":"field","path":"{{path}}"}""";
    private static string L(string json) => $$"""{"kind":"literal","value":{{json}}}""";
    private static string Op(string op, params string[] args) => $$"""{"kind":"operation","op":"{{op}}","args":[{{string.Join(",", args)}}]}""";
    private static string Fn(string name, params string[] args) => $$"""{"kind":"function","name":"{{name}}","args":[{{string.Join(",", args)}}]}""";
    private static string Cond(string id, string expr, string next) => $$"""{"type":"condition","id":"{{id}}","expr":{{expr}},"onTrue":"{{next}}","onFalse":"{{next}}"}""";
    private static string Start(string next, string inputs = "\"amount\",\"country\"") => $$"""{"type":"start","id":"s","inputs":[{{inputs}}],"next":"{{next}}"}""";
    /// <summary>
    /// Placed inside a $$ raw string through {{EscapedBrace}}, this yields reason text containing
    /// "{{nosuch}". The doubled brace is an escape, not a placeholder, so it must raise no RS076.
    /// </summary>
    private const string EscapedBrace = "{{nosuch}";
    private const string Pass = """{"type":"outcome","id":"p","outcome":"pass","reasonCode":"OK"}""";

    private static ValidationReport Validate(string nodes) => Engine.Validate(Fixtures.Doc(nodes), Fixtures.Contract);

    private static string[] Show(IEnumerable<ValidationFinding> findings)
        => [.. findings.Select(f => $"{f.Code} {f.Severity} @{f.NodeId}").Order(StringComparer.Ordinal)];

    [Fact]
    public void Validate_SoundDocument_ReportsOnlySkippedReferentialChecks()
    {
        // Covers each simple node kind, plus accumulator, arithmetic and switch use, and reason
        // text holding a field, a vars. placeholder and an escaped brace.
        var doc = Fixtures.Doc($$"""
            {{Start("limit")}},
            {"type":"setVariable","id":"limit","name":"limit","expr":{{L("1000")}},"next":"risk"},
            {"type":"score","id":"risk","accumulator":"risk","delta":{{Op("div", F("amount"), L("100"))}},"next":"over"},
            {{Cond("over", Op(">", """{"kind":"accumulator","name":"risk"}""", L("5")), "by")}},
            {"type":"switch","id":"by","field":"country","cases":{"US":"p","DE":"flag"},"default":"flag"},
            {"type":"outcome","id":"flag","outcome":"flag","reasonCode":"R","reasonText":"Amount {amount} over {vars.limit}, {{EscapedBrace}}"},
            {{Pass}}
            """);

        var report = Engine.Validate(doc, Fixtures.Contract);

        // The only finding is the document-level RS900 warning, and the report stays valid.
        Assert.Equal(["RS900 Warning @"], Show(report.Findings));
        Assert.True(report.IsValid);
        // A validator built with default arguments must report the same findings as the engine's
        // own.
        Assert.Equal(Show(report.Findings), Show(new RulesetValidator().Validate(doc, Fixtures.Contract).Findings));
    }

    /// <summary>
    /// Each row spoils the id, the contract reference or the node list. count is the number of
    /// RS001 findings that row must produce, and the blank-id row expects two.
    /// </summary>
    [Theory]
    [InlineData(" ", "c@v1", true, 2)]
    [InlineData("r", "c", true, 1)]
    [InlineData("r", "c@v2", true, 1)]
    [InlineData("r", "c@v1", false, 1)]
    public void Validate_BadDocumentShape_IsRS001WithoutNode(string id, string contract, bool withNodes, int count)
    {
        var doc = Fixtures.Doc(withNodes ? $"{Start("p")},{Pass}" : "", id: id, contract: contract);

        var shape = Engine.Validate(doc, Fixtures.Contract).Findings.Where(f => f.Code == ValidationCodes.InvalidShape).ToList();

        Assert.Equal(count, shape.Count);
        // Shape faults belong to the document, so none may carry a node id.
        Assert.All(shape, f => Assert.Null(f.NodeId));
    }

    [Fact]
    public void Validate_BadNodeFields_AreRS001OnTheirNodes()
    {
        // A dotted variable name, a blank accumulator, a blank hint and a blank reason code are
        // each an RS001 on the node that holds them.
        var report = Validate($$"""
            {{Start("sv")}},
            {"type":"setVariable","id":"sv","name":"a.b","expr":{{L("1")}},"next":"sc"},
            {"type":"score","id":"sc","accumulator":" ","delta":{{L("1")}},"next":"rh"},
            {"type":"routeHint","id":"rh","hint":" ","next":"o"},
            {"type":"outcome","id":"o","outcome":"pass","reasonCode":" "}
            """);

        Assert.Equal(["RS001 Error @o", "RS001 Error @rh", "RS001 Error @sc", "RS001 Error @sv"], Show(report.Errors));
    }

    [Fact]
    public void Validate_GraphFaults_AreReportedOnTheirNodes()
    {
        // Two starts give a document-level RS002, the reused id b gives RS003, and the loop
        // between a and b gives RS012 on a. c's next, "missing", gives RS010.
        var noSingleStart = Validate($$"""
            {"type":"start","id":"s1","inputs":[],"next":"a"},
            {"type":"start","id":"s2","inputs":[],"next":"a"},
            {"type":"routeHint","id":"a","hint":"h","next":"b"},
            {"type":"routeHint","id":"b","hint":"h","next":"a"},
            {"type":"outcome","id":"b","outcome":"pass","reasonCode":"OK"},
            {"type":"routeHint","id":"c","hint":"h","next":"missing"}
            """);
        // Here a's next names no node, so a gets RS010 and RS013. The pass outcome, which nothing
        // leads to, gets RS011.
        var dead = Validate($$"""
            {{Start("a")}},
            {"type":"routeHint","id":"a","hint":"h","next":"gone"},
            {{Pass}}
            """);

        Assert.Equal(["RS002 Error @", "RS003 Error @b", "RS010 Error @c", "RS012 Error @a"], Show(noSingleStart.Errors));
        Assert.Equal(["RS010 Error @a", "RS011 Error @p", "RS013 Error @a"], Show(dead.Errors));
    }

    [Fact]
    public void Validate_VariableSetOnOneBranchOnly_IsRS020AtTheJoin()
    {
        // Both branches set "both", but only the true branch sets "once", so at the join j only
        // "once" may be unset. It is read in field form through vars.once, while "both" is read as
        // a variable expression.
        var report = Validate($$"""
            {{Start("c", "\"amount\"")}},
            {"type":"condition","id":"c","expr":{{Op(">", F("amount"), L("0"))}},"onTrue":"t","onFalse":"f"},
            {"type":"setVariable","id":"t","name":"both","expr":{{L("1")}},"next":"t2"},
            {"type":"setVariable","id":"t2","name":"once","expr":{{L("2")}},"next":"j"},
            {"type":"setVariable","id":"f","name":"both","expr":{{L("3")}},"next":"j"},
            {{Cond("j", Op("and", Op(">", """{"kind":"variable","name":"both"}""", L("0")), Op(">", F("vars.once"), L("0"))), "p")}},
            {{Pass}}
            """);

        var error = Assert.Single(report.Errors);
        Assert.Equal(("RS020", "j"), (error.Code, error.NodeId));
        Assert.Contains("'once'", error.Message);
    }

    [Fact]
    public void Validate_TypeFaults_AreReportedOnTheirNodes()
    {
        // Each node has one fault: a number compared with a string, a number used as a condition,
        // a string score delta, an unknown function, abs called with two arguments, and the regex
        // "(" that cannot compile.
        var report = Validate($$"""
            {{Start("c1")}},
            {{Cond("c1", Op("==", F("amount"), L("\"x\"")), "c2")}},
            {{Cond("c2", F("amount"), "c3")}},
            {"type":"score","id":"c3","accumulator":"risk","delta":{{L("\"high\"")}},"next":"c4"},
            {{Cond("c4", Op(">", Fn("nope", F("amount")), L("0")), "c5")}},
            {{Cond("c5", Op(">", Fn("abs", F("amount"), L("1")), L("0")), "c6")}},
            {{Cond("c6", Op("matches", F("country"), L("\"(\"")), "p")}},
            {{Pass}}
            """);

        Assert.Equal(["RS030 Error @c1", "RS032 Error @c4", "RS033 Error @c5", "RS035 Error @c6", "RS036 Error @c2", "RS037 Error @c3"],
            Show(report.Errors));
    }

    [Fact]
    public void Validate_BetweenBoundOfAnotherTypeThanTheValue_IsRS030()
    {
        // A string bound is rejected against a number value whichever end of the range it sits on.
        var report = Validate($"{Start("c")},{Cond("c", Op("between", F("amount"), L("\"2020-01-01\""), L("5")), "d")},"
            + $"{Cond("d", Op("between", F("amount"), L("5"), L("\"2020-01-01\"")), "p")},{Pass}");

        Assert.Equal(["RS030 Error @c", "RS030 Error @d"], Show(report.Errors));
    }

    [Fact]
    public void Validate_BadReasonTextPlaceholders_AreRS076WarningsOnly()
    {
        // "{amount +}" and "{nosuch}" give one warning each, while "{amount}" and the escaped
        // brace give none.
        var report = Validate($$"""
            {{Start("o")}},
            {"type":"outcome","id":"o","outcome":"flag","reasonCode":"R","reasonText":"{amount +} {nosuch} {amount} {{EscapedBrace}}"}
            """);

        Assert.Equal(["RS076 Warning @o", "RS076 Warning @o", "RS900 Warning @"], Show(report.Findings));
    }

    [Fact]
    public void Validate_StartInputsAndLint_ReportInputErrorsAndWarnings()
    {
        // nosuch is declared as an input but is absent from the contract. country is read without
        // being listed as an input, the variable unused is never read, and the pass outcome is
        // marked hard.
        var report = Validate($$"""
            {{Start("v", "\"amount\",\"nosuch\"")}},
            {"type":"setVariable","id":"v","name":"unused","expr":{{L("1")}},"next":"c"},
            {{Cond("c", Op("==", F("country"), L("\"US\"")), "p")}},
            {"type":"outcome","id":"p","outcome":"pass","hard":true,"reasonCode":"OK"}
            """);

        // RS021 is the only error; the rest are warnings on the start node, v, p and the document.
        Assert.Equal(["RS021 Error @s", "RS070 Warning @v", "RS072 Warning @p", "RS079 Warning @s", "RS900 Warning @"],
            Show(report.Findings));
    }
}
