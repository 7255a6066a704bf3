namespace Verdict.RuleEngine.Execution.Expressions;

/// <summary>
/// The standard function library behind <see cref="FunctionRegistry.Default"/>. A null argument gives a null
/// result, matching the evaluator's three-valued logic for arithmetic; time comes only from the
/// <see cref="FunctionContext"/>, so replays see the same clock.
/// </summary>
public static class BuiltInFunctions
{
    public static IReadOnlyList<IExpressionFunction> All { get; } =
    [
        new DelegateFunction(
            new FunctionSignature("abs", 1, 1, [[RuleValueType.Number]], RuleValueType.Number),
            static (args, _) => AnyNull(args) ? RuleValue.Null
                : RuleValue.FromNumber(Math.Abs(Number("abs", args[0])))),
        new DelegateFunction(
            new FunctionSignature("max", 2, 2, [[RuleValueType.Number], [RuleValueType.Number]], RuleValueType.Number),
            static (args, _) => AnyNull(args) ? RuleValue.Null
                : RuleValue.FromNumber(Math.Max(Number("max", args[0]), Number("max", args[1])))),
        new DelegateFunction(
            new FunctionSignature("concat", 1, -1, [[RuleValueType.String]], RuleValueType.String),
            static (args, _) => AnyNull(args) ? RuleValue.Null
                : RuleValue.FromString(string.Concat(args.Select(static arg => Text("concat", arg))))),
        new DelegateFunction(
            new FunctionSignature("today", 0, 0, [], RuleValueType.Date),
            static (_, context) => RuleValue.FromDate(
                new DateTimeOffset(context.Today.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero))),
        new DelegateFunction(
            new FunctionSignature("now", 0, 0, [], RuleValueType.Date),
            static (_, context) => RuleValue.FromDate(context.UtcNow)),
        new DelegateFunction(
            new FunctionSignature("toUpper", 1, 1, [[RuleValueType.String]], RuleValueType.String),
            static (args, _) => AnyNull(args) ? RuleValue.Null
                : RuleValue.FromString(Text("toUpper", args[0]).ToUpperInvariant())),
    ];

    private static bool AnyNull(IReadOnlyList<RuleValue> args) => args.Any(static arg => arg.IsNull);

    /// <summary>
    /// The evaluator checks only the argument count, so a wrong type is reported here with the function name.
    /// </summary>
    private static decimal Number(string function, RuleValue value) => value is NumberValue number
        ? number.Value
        : throw ArgumentType(function, "number", value);

    private static string Text(string function, RuleValue value) => value is StringValue text
        ? text.Value
        : throw ArgumentType(function, "string", value);

    private static EvaluationException ArgumentType(string function, string expected, RuleValue value) =>
        new($"Function '{function}' expects {expected} arguments but got {value.Type.ToString().ToLowerInvariant()} ({value.ToDisplayString()}).");
}
