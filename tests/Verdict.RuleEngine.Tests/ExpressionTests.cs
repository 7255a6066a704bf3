/*
 * Tests ExpressionEvaluator and EvaluationScope directly. Scope builds a fresh scope from fixed
 * input JSON plus variables, an accumulator and a named output, and Resolve parses text with
 * TemplateExpressionParser and evaluates it into a ResolvedExpression tree. A TimeProvider pinned
 * to one instant makes today() and now() repeatable. The theories cover plain results and null
 * rules, EvaluationException messages, short-circuiting, string-to-date coercion, host-supplied
 * functions and path lookup.
 */
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Execution.Expressions;

namespace Verdict.RuleEngine.Tests;

public sealed class ExpressionTests
{
    /// <summary>
    /// Every clock-dependent row is written against this instant; today() shows its date part and
    /// now() the full UTC instant.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 15, 10, 20, 30, TimeSpan.Zero);

    /// <summary>
    /// Only GetUtcNow is overridden, and that is all the evaluator is expected to read.
    /// </summary>
    private sealed class FixedTime(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }

    /// <summary>
    /// Uses the default function registry; the tests that need custom functions build their own
    /// evaluator.
    /// </summary>
    private static readonly ExpressionEvaluator Evaluator = new(timeProvider: new FixedTime(Now));

    /// <summary>
    /// A new scope for each call, so variables and accumulator changes never carry over between
    /// rows.
    /// </summary>
    private static EvaluationScope Scope()
    {
        var scope = new EvaluationScope(Fixtures.Input("""
            {"amount":150,"fee":5,"country":"DE","created":"2026-03-01","tags":["vip","eu"],"nums":[1,"2",null],
             "customer":{"email":"a@x.com"},"geo":{"country":"FR"},"items":[{"sku":"A1"},{"sku":"B2"}],"missing":null}
            """));
        scope.SetVariable("limit", RuleValue.FromNumber(100));
        scope.SetVariable("obj", RuleValue.FromJson(JsonNode.Parse("""{"k":"v"}""")));
        // 5 plus -2 leaves risk at 3, the value the rows expect for accumulators.risk.
        scope.AddToAccumulator("risk", 5);
        scope.AddToAccumulator("risk", -2);
        // The input holds geo.country FR, but the rows expect "DE", so this named output shadows
        // the input field with the same root.
        scope.SetOutput("geo", Fixtures.Input("""{"country":"DE"}"""));
        return scope;
    }

    private static ResolvedExpression Resolve(string text) =>
        Evaluator.EvaluateResolved(TemplateExpressionParser.Parse(text), Scope());

    [Fact]
    public void EvaluateCondition_HostRegistryAndClock_CallsAddedFunctionWithCoercedDate()
    {
        // The signature takes exactly one Date argument and returns a number. The delegate casts
        // straight to DateValue, which works only because the string field created is coerced to a
        // date before the call.
        var registry = FunctionRegistry.Default.With(new DelegateFunction(
            new FunctionSignature("yearOf", 1, 1, [[RuleValueType.Date]], RuleValueType.Number),
            static (args, _) => RuleValue.FromNumber(((DateValue)args[0]).Value.Year)));
        var evaluator = new ExpressionEvaluator(registry, new FixedTime(Now));
        // 150 + 5 = 155 > 100; created falls in the clock's year; and created is earlier than
        // today().
        var rule = TemplateExpressionParser.Parse("amount + fee > vars.limit and yearOf(created) == 2026 and created < today()");

        Assert.True(evaluator.EvaluateCondition(rule, Scope()));
    }

    /// <summary>
    /// Null rules in these rows: every comparison with null or an absent field is false, including
    /// "== null" and "!= 1"; only "is null" detects it. Arithmetic and abs on null give null, and
    /// an unset accumulator reads 0. "2 in nums" is false because the array holds the string "2".
    /// In the +05:00 row, 12:00 at +05:00 is 07:00 UTC, before the 08:00Z lower bound. fee * 2 -
    /// amount / 4 = 10 - 37.5 = -27.5.
    /// </summary>
    [Theory]
    [InlineData("amount >= 150", "true")]
    [InlineData("country < \"EU\"", "true")]
    [InlineData("country != \"US\"", "true")]
    [InlineData("created < today()", "true")]
    [InlineData("today() == \"2026-03-15\"", "true")]
    [InlineData("now() > \"2026-03-15T10:20:29Z\"", "true")]
    [InlineData("tags == [\"vip\",\"eu\"]", "true")]
    [InlineData("customer == {\"email\":\"a@x.com\"}", "true")]
    [InlineData("missing == null", "false")]
    [InlineData("missing != 1", "false")]
    [InlineData("absent > 1", "false")]
    [InlineData("missing + 1", "null")]
    [InlineData("missing not_in [1]", "false")]
    [InlineData("missing contains \"a\"", "false")]
    [InlineData("missing between [1, 2]", "false")]
    [InlineData("missing is null", "true")]
    [InlineData("customer.email is not null", "true")]
    [InlineData("country in [\"US\",\"DE\"]", "true")]
    [InlineData("country not_in [\"US\"]", "true")]
    [InlineData("1 in nums", "true")]
    [InlineData("2 in nums", "false")]
    [InlineData("today() in [\"2026-03-15\"]", "true")]
    [InlineData("tags contains \"eu\"", "true")]
    [InlineData("customer.email contains \"@\"", "true")]
    [InlineData("customer.email starts_with \"a@\" and customer.email ends_with \".com\"", "true")]
    [InlineData("country matches \"^D[A-Z]$\"", "true")]
    [InlineData("amount between [100, 150]", "true")]
    [InlineData("\"2026-03-20\" between [today(), \"2026-12-31\"]", "true")]
    [InlineData("\"2026-03-15T12:00:00+05:00\" between [\"2026-03-15T08:00:00Z\", now()]", "false")]
    [InlineData("not amount > 200", "true")]
    [InlineData("false and amount", "false")]
    [InlineData("true or amount", "true")]
    [InlineData("fee * 2 - amount / 4", "-27.5")]
    [InlineData("abs(-3)", "3")]
    [InlineData("abs(missing)", "null")]
    [InlineData("max(2, fee)", "5")]
    [InlineData("concat(\"a\", country, \"b\")", "\"aDEb\"")]
    [InlineData("today()", "2026-03-15")]
    [InlineData("now()", "2026-03-15T10:20:30Z")]
    [InlineData("toUpper(\"de\")", "\"DE\"")]
    [InlineData("accumulators.unset + accumulators.risk", "3")]
    public void Evaluate_OperatorsFunctionsAndNullRules_GiveValue(string expression, string expected)
    {
        // ToDisplayString quotes strings and prints numbers, dates and JSON values bare.
        Assert.Equal(expected, Resolve(expression).Value.ToDisplayString());
    }

    /// <summary>
    /// Matching is by prefix because some messages, such as the regex one, go on with extra detail.
    /// The overflow row adds 1 to decimal.MaxValue. "amount and true" fails while "false and
    /// amount" does not, because the left operand is checked first.
    /// </summary>
    [Theory]
    [InlineData("amount > \"x\"", "Operator '>' cannot be applied to number (150) and string (\"x\").")]
    [InlineData("amount contains 1", "Operator 'contains' cannot be applied to number (150) and number (1).")]
    [InlineData("amount in 5", "Right operand of 'in' must be an array but got number.")]
    [InlineData("amount / 0 > 1", "Division by zero.")]
    [InlineData("79228162514264337593543950335 + 1 > 1", "Arithmetic overflow.")]
    [InlineData("country matches \"(\"", "Invalid regex pattern '(': ")]
    [InlineData("amount + fee", "Condition must evaluate to a boolean but produced number (155).")]
    [InlineData("amount and true", "Condition must evaluate to a boolean but produced number (150).")]
    [InlineData("nope(1)", "Unknown function 'nope'.")]
    [InlineData("abs(1, 2)", "Function 'abs' expects 1 argument(s) but got 2.")]
    [InlineData("concat() == \"\"", "Function 'concat' expects at least 1 argument(s) but got 0.")]
    [InlineData("abs(country) > 1", "Function 'abs' expects number arguments but got string (\"DE\").")]
    public void EvaluateCondition_InvalidRule_ThrowsEvaluationException(string expression, string message)
    {
        var ex = Assert.Throws<EvaluationException>(
            () => Evaluator.EvaluateCondition(TemplateExpressionParser.Parse(expression), Scope()));
        Assert.StartsWith(message, ex.Message);
    }

    [Theory]
    [InlineData("false and amount")]
    [InlineData("true or amount")]
    public void EvaluateResolved_ShortCircuit_LeavesLaterOperandUnevaluated(string expression)
    {
        // children[0] is the left operand and children[1] the right one, which short-circuiting
        // skipped.
        var children = Resolve(expression).Children;
        Assert.True(children[0].Evaluated);
        Assert.False(children[1].Evaluated);
        // A skipped operand holds the shared Null instance rather than a fresh value.
        Assert.Same(RuleValue.Null, children[1].Value);
    }

    /// <summary>
    /// When one side of a comparison is a date, the string side is kept in the resolved tree as a
    /// DateValue; two strings stay strings even when they look like dates.
    /// </summary>
    [Fact]
    public void EvaluateResolved_StringAgainstDate_TraceKeepsCoercedDateButTwoStringsStayStrings()
    {
        Assert.IsType<DateValue>(Resolve("created < today()").Children[0].Value);
        Assert.IsType<DateValue>(Resolve("today() == \"2026-03-15\"").Children[1].Value);
        Assert.IsType<DateValue>(Resolve("\"2026-03-20\" between [\"2026-01-01\", today()]").Children[0].Value);
        Assert.IsType<StringValue>(Resolve("created == \"2026-03-01\"").Children[0].Value);
    }

    [Fact]
    public void FunctionRegistryWith_SameNameReplacesBuiltInAndForeignExceptionIsWrapped()
    {
        // With replaces the built-in abs by name, so abs(-1) returns 42. A null return type is
        // accepted for boom.
        var registry = FunctionRegistry.Default.With(
            new DelegateFunction(new FunctionSignature("abs", 1, 1, [], RuleValueType.Number), static (_, _) => RuleValue.FromNumber(42)),
            new DelegateFunction(new FunctionSignature("boom", 0, 0, [], null), static (_, _) => throw new InvalidOperationException("bad")));
        var evaluator = new ExpressionEvaluator(registry);

        Assert.Equal("42", evaluator.Evaluate(TemplateExpressionParser.Parse("abs(-1)"), Scope()).ToDisplayString());
        // An exception thrown by a host function reaches the caller wrapped in
        // EvaluationException, with the function name and the original message.
        var ex = Assert.Throws<EvaluationException>(() => evaluator.Evaluate(TemplateExpressionParser.Parse("boom()"), Scope()));
        Assert.Equal("Function 'boom' failed: bad", ex.Message);
    }

    /// <summary>
    /// "vars" on its own is null; a variable holding an object can be walked into; an unset
    /// accumulator reads 0, but any path below an accumulator is null. Numeric segments index
    /// arrays, and an index out of range, or a negative one, gives null, as does a path through a
    /// string.
    /// </summary>
    [Theory]
    [InlineData("vars.limit", "100")]
    [InlineData("vars", "null")]
    [InlineData("vars.obj.k", "\"v\"")]
    [InlineData("accumulators.unset", "0")]
    [InlineData("accumulators.risk", "3")]
    [InlineData("accumulators.risk.x", "null")]
    [InlineData("geo.country", "\"DE\"")]
    [InlineData("customer.email", "\"a@x.com\"")]
    [InlineData("items.1.sku", "\"B2\"")]
    [InlineData("items.2.sku", "null")]
    [InlineData("items.-1.sku", "null")]
    [InlineData("country.x", "null")]
    public void ResolvePath_ReservedPrefixesOutputsAndIndexes_GiveValue(string path, string expected)
    {
        Assert.Equal(expected, Scope().ResolvePath(path).ToDisplayString());
    }
}
