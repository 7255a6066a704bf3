/*
 * Tests TemplateExpressionParser, ExpressionPrinter and TemplateRenderer together. Expressions
 * come from DSL JSON, hand-built trees or parsed text, are evaluated against a small scope, and
 * are then printed in canonical form, printed with resolved values, or collected into a value map.
 * MaskEmail redacts customer.email, so the tests can check that resolved output goes through the
 * redactor. Parsing is tested as a round trip, and parser and renderer failures by their messages.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Execution;
using Verdict.RuleEngine.Execution.Expressions;
using static Verdict.RuleEngine.Dsl.ExpressionOperator;

namespace Verdict.RuleEngine.Tests;

public sealed class PrinterAndTemplateTests
{
    private static readonly ExpressionEvaluator Evaluator = new();

    /// <summary>
    /// Masks only customer.email, so any "***" in an expected string comes from that field.
    /// </summary>
    private static readonly IValueRedactor MaskEmail =
        ProfileRedactor.Create(new RedactionProfile([new RedactionRule("customer.email", RedactionStrategy.Mask)]));

    /// <summary>
    /// Input amount 150, fee 5, country DE and one email, with limit set to 100; no accumulators
    /// are set, so they read 0.
    /// </summary>
    private static EvaluationScope Scope()
    {
        var scope = new EvaluationScope(Fixtures.Input("""{"amount":150,"fee":5,"country":"DE","customer":{"email":"a@x.com"}}"""));
        scope.SetVariable("limit", RuleValue.FromNumber(100));
        return scope;
    }

    private static ResolvedExpression Resolve(Expression expression) => Evaluator.EvaluateResolved(expression, Scope());

    private static FieldOperand F(string path) => new(path);

    private static LiteralOperand L(string json) => new(JsonNode.Parse(json));

    /// <summary>
    /// Builds an Operation node from an operator and its arguments, used for the hand-written trees
    /// below.
    /// </summary>
    private static Operation O(ExpressionOperator op, params Expression[] args) => new(op, args);

    [Fact]
    public void Print_RuleExpressionFromJson_GivesCanonicalResolvedAndCollectedForms()
    {
        var expression = JsonSerializer.Deserialize<Expression>("""
            {"kind":"operation","op":"and","args":[
              {"kind":"operation","op":">","args":[{"kind":"operation","op":"add","args":[
                {"kind":"field","path":"amount"},{"kind":"field","path":"fee"}]},{"kind":"variable","name":"limit"}]},
              {"kind":"operation","op":"ends_with","args":[{"kind":"field","path":"customer.email"},{"kind":"literal","value":"@x.com"}]}]}
            """, DslJson.Options)!;
        // amount + fee = 155 > 100, so both sides of the "and" are evaluated.
        var resolved = Resolve(expression);

        Assert.Equal("amount + fee > vars.limit and customer.email ends_with \"@x.com\"", ExpressionPrinter.Print(expression));
        // An operation operand is printed as "(text)=value"; a field is replaced by its value, the
        // masked one by "***".
        Assert.Equal("(150 + 5)=155 > vars.limit=100 and \"***\" ends_with \"@x.com\"", ExpressionPrinter.PrintResolved(resolved, MaskEmail));
        // Keys are canonical expression text, and the intermediate amount + fee is included. The
        // serialized map lists neither the literal nor the boolean operations.
        Assert.Equal("""{"amount":150,"amount + fee":155,"customer.email":"***","fee":5,"vars.limit":100}""",
            CanonicalJson.Serialize(ExpressionPrinter.CollectResolvedValues(resolved, MaskEmail), asciiOnly: false));
    }

    [Fact]
    public void Print_Trees_UseMinimalParenthesesAndCanonicalLiterals()
    {
        // Each tree is paired by position with its expected text below.
        Expression[] trees =
        [
            O(Sub, F("a"), O(Sub, F("b"), F("c"))),
            O(Sub, O(Sub, F("a"), F("b")), F("c")),
            O(Div, F("a"), O(Mul, F("b"), F("c"))),
            O(Add, F("a"), O(Sub, F("b"), F("c"))),
            O(Mul, F("a"), O(Div, F("b"), F("c"))),
            O(Mul, O(Add, F("a"), F("b")), F("c")),
            O(Add, F("a"), O(Mul, F("b"), F("c"))),
            O(Not, O(And, F("a"), F("b"))),
            O(And, O(Or, F("a"), F("b")), O(Not, O(IsNull, F("c")))),
            O(Eq, O(Not, F("a")), L("true")),
            O(Gt, O(Add, F("a"), F("b")), O(Mul, F("c"), L("2"))),
            O(Between, F("a"), L("1.50"), O(Add, new VariableOperand("x"), L("1"))),
            O(IsNotNull, O(Add, F("a"), new AccumulatorOperand("r"))),
            O(In, F("c"), L("""[ "US", "é" ]""")),
            O(Eq, new FunctionCall("max", [F("a"), O(Or, F("b"), F("c"))]), L("""{"b":null,"a":-0.0}""")),
        ];

        // Right operands of the same precedence keep their parentheses, even where that makes no
        // difference to the value (a + (b - c)); left-nested ones drop them. "is null" binds
        // tighter than "not", while "not" under "==" is parenthesized. Literals are canonical:
        // 1.50 becomes 1.5, -0.0 becomes 0, object keys are sorted, spacing is removed and
        // non-ASCII text is kept.
        Assert.Equal(
        [
            "a - (b - c)",
            "a - b - c",
            "a / (b * c)",
            "a + (b - c)",
            "a * (b / c)",
            "(a + b) * c",
            "a + b * c",
            "not (a and b)",
            "(a or b) and not c is null",
            "(not a) == true",
            "a + b > c * 2",
            "a between [1.5, vars.x + 1]",
            "a + accumulators.r is not null",
            "c in [\"US\",\"é\"]",
            "max(a, b or c) == {\"a\":0,\"b\":null}",
        ], trees.Select(ExpressionPrinter.Print));
    }

    /// <summary>
    /// "order" and "isnull" parse as field names even though they begin with keywords. The last row
    /// shows exponent forms normalized: 1e-2 prints as 0.01 and 2.50E+1 as 25.
    /// </summary>
    [Theory]
    [InlineData("a or b and c")]
    [InlineData("(a or b) and c")]
    [InlineData("not not a")]
    [InlineData("a - (b - c) - d")]
    [InlineData("a / (b * c) + -1.5")]
    [InlineData("(a + b) * c")]
    [InlineData("(not a) == true")]
    [InlineData("x between [today(), vars.limit + 1] or y between [a and b, 2]")]
    [InlineData("customer.email is not null and items.0.sku is null")]
    [InlineData("country not_in [\"US\",\"DE\"] and country in [1]")]
    [InlineData("n starts_with \"A\" or n ends_with \"z\" or n contains \"é\" or n matches \"^a.*$\"")]
    [InlineData("max(abs(-2), accumulators.risk) >= 3 and b <= 1 and c < 2 and d != null")]
    [InlineData("concat(\"a\\\"b\", x) == o")]
    [InlineData("o == {\"a\":[1,2],\"b\":false}")]
    [InlineData("order > 1 and isnull != 0")]
    [InlineData("1e-2 - 2.50E+1", "0.01 - 25")]
    public void Parse_CanonicalText_PrintsBackUnchanged(string text, string? printed = null)
    {
        Assert.Equal(printed ?? text, ExpressionPrinter.Print(TemplateExpressionParser.Parse(text)));
    }

    /// <summary>
    /// Messages read "reason: unexpected 'c' at position n" with zero-based positions. "a +" ends
    /// at position 3; an unterminated literal points at its opening character, position 0.
    /// </summary>
    [Theory]
    [InlineData(" ", "Expression is empty.")]
    [InlineData("a +", "Expected an operand: unexpected end of expression at position 3.")]
    [InlineData("a and or", "Keyword 'or' cannot start an operand: unexpected 'o' at position 6.")]
    [InlineData("a = 1", "Unexpected text: unexpected '=' at position 2.")]
    [InlineData("(a", "Expected ')': unexpected end of expression at position 2.")]
    [InlineData("a is 1", "Expected 'null' after 'is': unexpected '1' at position 5.")]
    [InlineData("x between [1 2]", "Expected ',': unexpected '2' at position 13.")]
    [InlineData("\"abc", "Unterminated string literal: unexpected '\"' at position 0.")]
    [InlineData("[1, 2", "Unterminated literal: unexpected '[' at position 0.")]
    [InlineData("-a", "Expected a number: unexpected 'a' at position 1.")]
    [InlineData("1.2.3", "Invalid literal at position 0: ")]
    public void Parse_BadText_ThrowsFormatException(string text, string message)
    {
        Assert.StartsWith(message, Assert.Throws<FormatException>(() => TemplateExpressionParser.Parse(text)).Message);
    }

    /// <summary>
    /// Only evaluated operations get "=value": "(5 - 1)=4". In the "or" row 150 &gt; 1 is already
    /// true, so the right side is printed without values. The unset accumulator shows 0.
    /// </summary>
    [Theory]
    [InlineData("amount - (fee - 1)", "150 - (5 - 1)=4")]
    [InlineData("abs(amount - 200) * 2 > 1", "(abs((150 - 200)=-50)=50 * 2)=100 > 1")]
    [InlineData("amount > 1 or customer.email is null", "150 > 1 or customer.email is null")]
    [InlineData("not customer.email is null", "not \"***\" is null")]
    [InlineData("accumulators.risk between [vars.limit, 200] or country in [\"DE\"]", "accumulators.risk=0 between [vars.limit=100, 200] or \"DE\" in [\"DE\"]")]
    public void PrintResolved_EvaluatedTree_ShowsValues(string text, string expected)
    {
        Assert.Equal(expected, ExpressionPrinter.PrintResolved(Resolve(TemplateExpressionParser.Parse(text)), MaskEmail));
    }

    [Fact]
    public void CollectResolvedValues_FunctionsAndArithmetic_KeyedByCanonicalTextSkippingUnevaluated()
    {
        // abs(150 - 200) = 50 > 0 is true, so "or fee" is never evaluated and fee does not appear
        // in the map.
        var resolved = Resolve(TemplateExpressionParser.Parse("abs(amount - 200) > accumulators.risk or fee"));

        // No redactor is passed here. The literal 200 and the comparison itself are not collected.
        Assert.Equal("""{"abs(amount - 200)":50,"accumulators.risk":0,"amount":150,"amount - 200":-50}""",
            CanonicalJson.Serialize(ExpressionPrinter.CollectResolvedValues(resolved), asciiOnly: false));
    }

    [Fact]
    public void Render_ReasonText_FillsPlaceholdersKeepsBadOnesAsWarnings()
    {
        // A doubled opening brace gives one literal brace. Each bad placeholder stays in the text
        // verbatim and adds one warning, worded differently for a parse failure and for an
        // evaluation failure.
        var result = new TemplateRenderer(Evaluator).Render(
            "Amount {amount} over {vars.limit} in {country} by {customer.email}: {{x} {amount >} {amount / 0}", Scope(), MaskEmail);

        Assert.Equal("Amount 150 over 100 in DE by ***: {x} {amount >} {amount / 0}", result.Text);
        Assert.Equal(
        [
            "reasonText placeholder '{amount >}' cannot be parsed: Expected an operand: unexpected end of expression at position 8.",
            "reasonText placeholder '{amount / 0}' cannot be evaluated: Division by zero.",
        ], result.Warnings);
    }
}
