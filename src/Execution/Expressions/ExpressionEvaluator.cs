using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Execution.Expressions;

/// <summary>
/// Evaluates validated DSL expressions against a raw JSON payload. Type errors surface here as
/// runtime exceptions (e.g. comparing a number to a string fails as an incorrect rule).
/// </summary>
public sealed class ExpressionEvaluator
{
    /// <summary>Wall-clock budget for any single <c>matches</c> (regex) evaluation.</summary>
    public static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Shared by all evaluator instances. Keys compare ordinally, so patterns differing only in
    /// case are cached separately.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> RegexCache =
        new(StringComparer.Ordinal);

    /// <summary>Soft cap on cached compiled regexes before the cache is reset.</summary>
    private const int RegexCacheLimit = 256;

    private readonly FunctionRegistry _functions;
    private readonly TimeProvider _time;

    /// <summary>
    /// Creates an evaluator. A <c>null</c> <paramref name="timeProvider"/> uses
    /// <see cref="TimeProvider.System"/>; tests should pass a fixed provider so time-dependent
    /// functions such as <c>now()</c> are deterministic.
    /// </summary>
    public ExpressionEvaluator(FunctionRegistry? functions = null, TimeProvider? timeProvider = null)
    {
        // Without an explicit registry, FunctionRegistry.Default is used, so every evaluator
        // created this way resolves the same function names.
        _functions = functions ?? FunctionRegistry.Default;
        _time = timeProvider ?? TimeProvider.System;
    }

    /// <summary>The function registry used by this evaluator.</summary>
    public FunctionRegistry Functions => _functions;

    /// <summary>The time provider consulted by time-dependent operations such as <c>now()</c>.</summary>
    public TimeProvider TimeProvider => _time;

    /// <summary>
    /// Evaluates an expression against a scope without capturing a trace.
    /// </summary>
    /// <exception cref="EvaluationException">Runtime type errors or missing required fields.</exception>
    public RuleValue Evaluate(Expression expression, EvaluationScope scope)
        => EvaluateResolved(expression, scope).Value;

    /// <summary>
    /// Evaluates an expression that must produce a boolean; null counts as false and anything else
    /// is a runtime type error. Non-boolean rules are invalid configuration rather than silently treated as false.
    /// </summary>
    public bool EvaluateCondition(Expression expression, EvaluationScope scope)
        => IsTruthy(EvaluateResolved(expression, scope).Value);

    /// <summary>
    /// Evaluates an expression and returns the resolved tree with per-node outcomes, used for
    /// explanation traces. Errors propagate as <see cref="EvaluationException"/>.
    /// </summary>
    public ResolvedExpression EvaluateResolved(Expression expression, EvaluationScope scope)
    {
        ArgumentNullException.ThrowIfNull(expression);
        ArgumentNullException.ThrowIfNull(scope);

        try
        {
            return Eval(expression, scope);
        }
        catch (EvaluationException)
        {
            // Evaluation errors from nested nodes are rethrown as-is, so their message is not
            // wrapped once per level of nesting.
            throw;
        }
        catch (Exception exception) when (exception is not (OutOfMemoryException or StackOverflowException))
        {
            // Any other failure is wrapped so callers only need to handle EvaluationException.
            // Out-of-memory and stack-overflow exceptions are excluded and propagate as they are.
            throw new EvaluationException("Evaluation failed: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Converts a value to a condition result. A boolean yields its value and null yields false;
    /// anything else is a runtime configuration error.
    /// </summary>
    public static bool IsTruthy(RuleValue value) => value switch
    {
        BoolValue b => b.Value,
        NullValue => false,
        _ => throw new EvaluationException(
            $"Condition must evaluate to a boolean but produced {value.Type.ToString().ToLowerInvariant()} ({value.ToDisplayString()})."),
    };

    private ResolvedExpression Eval(Expression expr, EvaluationScope scope) => expr switch
    {
        FieldOperand field => Leaf(expr, scope.ResolvePath(field.Path)),
        LiteralOperand literal => Leaf(expr, RuleValue.FromJson(literal.Value)),
        VariableOperand variable => Leaf(expr, scope.GetVariable(variable.Name)),
        AccumulatorOperand accumulator => Leaf(expr, RuleValue.FromNumber(scope.GetAccumulator(accumulator.Name))),
        FunctionCall function => EvalFunction(function, scope),
        Operation operation => EvalOperation(operation, scope),
        _ => throw new EvaluationException($"Unsupported expression kind {expr.Kind}."),
    };

    /// <summary>
    /// Leaves have no children and are always marked as evaluated.
    /// </summary>
    private static ResolvedExpression Leaf(Expression expr, RuleValue value)
        => new(expr, value, [], Evaluated: true);

    private ResolvedExpression EvalFunction(FunctionCall fn, EvaluationScope scope)
    {
        if (!_functions.TryGet(fn.Name, out var function))
        {
            throw new EvaluationException($"Unknown function '{fn.Name}'.");
        }

        var signature = function.Signature;
        // The argument count is checked before any argument is evaluated, so a wrong count fails
        // without touching the payload. A variadic signature ignores MaxArgs.
        if (fn.Args.Count < signature.MinArgs || (!signature.IsVariadic && fn.Args.Count > signature.MaxArgs))
        {
            // For example, MinArgs 1 and MaxArgs 3 report "1..3", and MinArgs 2 equal to MaxArgs
            // reports "2".
            var expected = signature.IsVariadic ? $"at least {signature.MinArgs}"
                : signature.MinArgs == signature.MaxArgs ? $"{signature.MinArgs}" : $"{signature.MinArgs}..{signature.MaxArgs}";
            throw new EvaluationException($"Function '{fn.Name}' expects {expected} argument(s) but got {fn.Args.Count}.");
        }

        var resolvedArgs = new ResolvedExpression[fn.Args.Count];
        var argValues = new RuleValue[fn.Args.Count];
        for (var i = 0; i < fn.Args.Count; i++)
        {
            resolvedArgs[i] = Eval(fn.Args[i], scope);
            var parameterTypes = signature.ParameterTypeAt(i);
            // A string argument is turned into a date only where the parameter accepts Date and
            // the string parses. Otherwise the string is passed unchanged and the function sees a
            // string.
            if (parameterTypes is not null && parameterTypes.Contains(RuleValueType.Date)
                && resolvedArgs[i].Value is StringValue asString && RuleValue.TryParseDate(asString.Value, out var parsed))
            {
                // The coerced value replaces the trace node's value, so the explanation shows the
                // date the function actually received.
                resolvedArgs[i] = resolvedArgs[i] with { Value = RuleValue.FromDate(parsed) };
            }

            argValues[i] = resolvedArgs[i].Value;
        }

        RuleValue? result;
        try
        {
            // The configured time provider is passed on every call, so time-dependent functions
            // follow the same clock as the evaluator.
            result = function.Invoke(argValues, new FunctionContext(_time));
        }
        catch (EvaluationException)
        {
            throw;
        }
        catch (Exception exception) when (exception is not (OutOfMemoryException or StackOverflowException))
        {
            // The function name is added so the message says which call failed.
            // EvaluationExceptions raised by the function itself pass through unchanged.
            throw new EvaluationException($"Function '{fn.Name}' failed: {exception.Message}", exception);
        }

        // A function returning null is recorded as RuleValue.Null, so callers and traces never see
        // a null RuleValue.
        return new ResolvedExpression(fn, result ?? RuleValue.Null, resolvedArgs, Evaluated: true);
    }

    private ResolvedExpression EvalOperation(Operation op, EvaluationScope scope)
    {
        // The operator info is looked up for every operation but is only used by the binary path.
        var info = OperatorInfo.Get(op.Op);
        return op.Op switch
        {
            ExpressionOperator.And or ExpressionOperator.Or => EvalLogical(op, scope),
            ExpressionOperator.Not => EvalUnary(op, scope, static v => RuleValue.FromBool(!IsTruthy(v))),
            ExpressionOperator.IsNull => EvalUnary(op, scope, static v => RuleValue.FromBool(v.IsNull)),
            ExpressionOperator.IsNotNull => EvalUnary(op, scope, static v => RuleValue.FromBool(!v.IsNull)),
            ExpressionOperator.Between => EvalBetween(op, scope),
            _ => EvalBinary(op, info, scope),
        };
    }

    private ResolvedExpression EvalLogical(Operation op, EvaluationScope scope)
    {
        var isAnd = op.Op == ExpressionOperator.And;
        var children = new ResolvedExpression[op.Args.Count];
        var result = isAnd; // and: true unless any false; or: false unless any true
        var shortCircuited = false;

        for (var i = 0; i < op.Args.Count; i++)
        {
            // Skipped operands still get a trace node, marked Evaluated: false with a null value,
            // so the explanation shows which operands were not reached.
            if (shortCircuited)
            {
                children[i] = new ResolvedExpression(op.Args[i], RuleValue.Null, [], Evaluated: false);
                continue;
            }

            children[i] = Eval(op.Args[i], scope);
            // IsTruthy throws for a non-boolean operand, but only for operands that are actually
            // evaluated. An operand after the short circuit is never type-checked.
            var truthy = IsTruthy(children[i].Value);
            if (isAnd && !truthy)
            {
                result = false;
                shortCircuited = true;
            }
            else if (!isAnd && truthy)
            {
                result = true;
                shortCircuited = true;
            }
        }

        return new ResolvedExpression(op, RuleValue.FromBool(result), children, Evaluated: true);
    }

    private ResolvedExpression EvalUnary(Operation op, EvaluationScope scope, Func<RuleValue, RuleValue> apply)
    {
        var operand = Eval(op.Args[0], scope);
        var result = apply(operand.Value);
        return new ResolvedExpression(op, result, [operand], Evaluated: true);
    }

    private ResolvedExpression EvalBetween(Operation op, EvaluationScope scope)
    {
        var value = Eval(op.Args[0], scope);
        var low = Eval(op.Args[1], scope);
        var high = Eval(op.Args[2], scope);

        // The value is coerced against low if low is a date, otherwise against high. The bounds
        // are then coerced against the possibly coerced value. So a string bound only becomes a
        // date when the value is, or has just become, a date.
        value = CoerceToDateIfPaired(value, low.Value is DateValue ? low.Value : high.Value);
        low = CoerceToDateIfPaired(low, value.Value);
        high = CoerceToDateIfPaired(high, value.Value);

        // 3VL: a null in any position yields false.
        var inRange = !value.Value.IsNull && !low.Value.IsNull && !high.Value.IsNull
            && CompareOrdered(value.Value, low.Value, "between") >= 0
            && CompareOrdered(value.Value, high.Value, "between") <= 0;

        // The trace keeps the coerced operands, so it shows the dates actually compared.
        return new ResolvedExpression(op, RuleValue.FromBool(inRange), [value, low, high], Evaluated: true);
    }

    /// <summary>
    /// Coerces a string candidate to a date when the paired value is itself a date, so that a
    /// string read from an untyped object path participates correctly in ordering.
    /// </summary>
    private static ResolvedExpression CoerceToDateIfPaired(ResolvedExpression candidate, RuleValue counterpart)
    {
        if (counterpart is DateValue && candidate.Value is StringValue asString
            && RuleValue.TryParseDate(asString.Value, out var parsed))
        {
            return candidate with { Value = RuleValue.FromDate(parsed) };
        }

        return candidate;
    }

    private ResolvedExpression EvalBinary(Operation op, OperatorInfo info, EvaluationScope scope)
    {
        var left = Eval(op.Args[0], scope);
        var right = Eval(op.Args[1], scope);

        if (info.Category == OperatorCategory.Comparison)
        {
            // The left side is coerced against the right's original value, then the right against
            // the possibly coerced left. This lets a string on either side pair with a date. Two
            // strings are never coerced and compare as strings.
            left = CoerceToDateIfPaired(left, right.Value);
            right = CoerceToDateIfPaired(right, left.Value);
        }

        var value = info.Category switch
        {
            OperatorCategory.Comparison => RuleValue.FromBool(Compare(op.Op, left.Value, right.Value)),
            OperatorCategory.Membership => RuleValue.FromBool(Membership(op.Op, left.Value, right.Value)),
            OperatorCategory.Text => RuleValue.FromBool(Text(op.Op, left.Value, right.Value)),
            OperatorCategory.Arithmetic => Arithmetic(op.Op, left.Value, right.Value),
            _ => throw new EvaluationException($"Unsupported operator '{info.Token}'."),
        };

        return new ResolvedExpression(op, value, [left, right], Evaluated: true);
    }

    // ------------------------------------------------------------------ comparison

    private static bool Compare(ExpressionOperator op, RuleValue l, RuleValue r)
    {
        // 3VL: a null operand makes equality false and ordered comparison unknown (also false).
        if (l.IsNull || r.IsNull)
        {
            // This also applies to Ne, so a null compared with '!=' to anything is false, not
            // true.
            return false;
        }

        if (op is ExpressionOperator.Eq or ExpressionOperator.Ne)
        {
            var equal = ValuesEqual(l, r, OperatorInfo.Get(op).Token);
            return op == ExpressionOperator.Eq ? equal : !equal;
        }

        var cmp = CompareOrdered(l, r, OperatorInfo.Get(op).Token);
        return op switch
        {
            ExpressionOperator.Gt => cmp > 0,
            ExpressionOperator.Ge => cmp >= 0,
            ExpressionOperator.Lt => cmp < 0,
            ExpressionOperator.Le => cmp <= 0,
            _ => throw new EvaluationException($"Unsupported comparison '{op}'."),
        };
    }

    private static bool ValuesEqual(RuleValue l, RuleValue r, string opToken) => (l, r) switch
    {
        (NumberValue a, NumberValue b) => a.Value == b.Value,
        (StringValue a, StringValue b) => string.Equals(a.Value, b.Value, StringComparison.Ordinal),
        (BoolValue a, BoolValue b) => a.Value == b.Value,
        (DateValue, _) or (_, DateValue) when l.TryGetDate(out var x) && r.TryGetDate(out var y) => x == y,
        (DateValue, _) or (_, DateValue) => throw TypeMismatch(opToken, l, r),
        (ArrayValue a, ArrayValue b) => a.Equals(b),
        (ObjectValue a, ObjectValue b) => a.Equals(b),
        _ => throw TypeMismatch(opToken, l, r),
    };

    /// <summary>
    /// The string comparison is reduced to its sign so every branch returns -1, 0 or 1.
    /// </summary>
    private static int CompareOrdered(RuleValue l, RuleValue r, string opToken) => (l, r) switch
    {
        (NumberValue a, NumberValue b) => a.Value.CompareTo(b.Value),
        (StringValue a, StringValue b) => Math.Sign(string.CompareOrdinal(a.Value, b.Value)),
        (DateValue, _) or (_, DateValue) when l.TryGetDate(out var x) && r.TryGetDate(out var y) => x.CompareTo(y),
        _ => throw TypeMismatch(opToken, l, r),
    };

    // ------------------------------------------------------------------ membership

    private static bool Membership(ExpressionOperator op, RuleValue l, RuleValue r)
    {
        // 3VL: a null operand on either side yields false.
        if (l.IsNull || r.IsNull)
        {
            return false;
        }

        // Membership needs an array on the right. A scalar here is a configuration error, not a
        // false result.
        if (r is not ArrayValue array)
        {
            throw new EvaluationException(
                $"Right operand of '{OperatorInfo.Get(op).Token}' must be an array but got {r.Type.ToString().ToLowerInvariant()}.");
        }

        // Null array items are skipped and items of a different type never match. The one
        // exception is the date/string pairing in SameTypeEquals. Example: 1 in ["1", 1] is true
        // only because of the number item.
        var found = array.Items.Any(item => !item.IsNull && SameTypeEquals(l, item));
        return op == ExpressionOperator.In ? found : !found;
    }

    // ------------------------------------------------------------------ text

    private static bool Text(ExpressionOperator op, RuleValue l, RuleValue r)
    {
        // 3VL: a null operand in contains/startsWith/endsWith/matches yields false.
        if (l.IsNull || r.IsNull)
        {
            return false;
        }

        // Array containment is tried before the string check, so 'contains' accepts an array on
        // the left but every other text operator requires two strings.
        if (op == ExpressionOperator.Contains && l is ArrayValue container)
        {
            // Array containment: any non-null element equal to the needle (same type, exact).
            return container.Items.Any(item => !item.IsNull && SameTypeEquals(item, r));
        }

        if (l is not StringValue haystack || r is not StringValue needle)
        {
            throw TypeMismatch(OperatorInfo.Get(op).Token, l, r);
        }

        return op switch
        {
            ExpressionOperator.Contains => haystack.Value.Contains(needle.Value, StringComparison.Ordinal),
            ExpressionOperator.StartsWith => haystack.Value.StartsWith(needle.Value, StringComparison.Ordinal),
            ExpressionOperator.EndsWith => haystack.Value.EndsWith(needle.Value, StringComparison.Ordinal),
            ExpressionOperator.Regex => RegexMatch(haystack.Value, needle.Value),
            _ => throw new EvaluationException($"Unsupported text operator '{op}'."),
        };
    }

    private static bool RegexMatch(string input, string pattern)
    {
        try
        {
            return GetRegex(pattern).IsMatch(input);
        }
        catch (ArgumentException exception)
        {
            throw new EvaluationException($"Invalid regex pattern '{pattern}': {exception.Message}", exception);
        }
        catch (NotSupportedException exception)
        {
            throw new EvaluationException($"Unsupported regex pattern '{pattern}': {exception.Message}", exception);
        }
        catch (RegexMatchTimeoutException exception)
        {
            throw new EvaluationException($"Regex '{pattern}' timed out after {RegexTimeout.TotalMilliseconds} ms.", exception);
        }
    }

    /// <summary>
    /// Returns a cached <see cref="Regex"/> for the pattern, compiling it (non-backtracking, with
    /// the fixed <see cref="RegexTimeout"/>) on first use. Exposed for rule-set validation so
    /// patterns can be checked at publish time.
    /// </summary>
    public static Regex GetRegex(string pattern)
    {
        // A pattern that fails to construct throws before it is stored, so invalid patterns are
        // never cached and are rejected again on each use.
        if (RegexCache.TryGetValue(pattern, out var cached))
        {
            return cached;
        }

        var regex = new Regex(
            pattern,
            RegexOptions.CultureInvariant | RegexOptions.NonBacktracking,
            RegexTimeout);

        // When the cap is reached the whole cache is emptied rather than evicting one entry, so
        // every later pattern is compiled again on first use. The new pattern is then added, so
        // the cache never stays empty after a miss.
        if (RegexCache.Count >= RegexCacheLimit)
        {
            RegexCache.Clear();
        }

        RegexCache[pattern] = regex;
        return regex;
    }

    // ------------------------------------------------------------------ arithmetic

    private static RuleValue Arithmetic(ExpressionOperator op, RuleValue l, RuleValue r)
    {
        // 3VL: a null operand yields a null result.
        if (l.IsNull || r.IsNull)
        {
            return RuleValue.Null;
        }

        // Null has already been handled, so reaching this check with a non-number means a real
        // type error and not a missing value.
        if (l is not NumberValue a || r is not NumberValue b)
        {
            throw TypeMismatch(OperatorInfo.Get(op).Token, l, r);
        }

        try
        {
            return op switch
            {
                ExpressionOperator.Add => RuleValue.FromNumber(a.Value + b.Value),
                ExpressionOperator.Sub => RuleValue.FromNumber(a.Value - b.Value),
                ExpressionOperator.Mul => RuleValue.FromNumber(a.Value * b.Value),
                ExpressionOperator.Div => b.Value == 0
                    ? throw new EvaluationException("Division by zero.")
                    : RuleValue.FromNumber(a.Value / b.Value),
                _ => throw new EvaluationException($"Unsupported arithmetic operator '{op}'."),
            };
        }
        catch (OverflowException exception)
        {
            // Overflow from any of the four operations is reported as an evaluation error, not as
            // an unhandled exception.
            throw new EvaluationException("Arithmetic overflow.", exception);
        }
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>
    /// Type-aware equality used inside arrays: compares like with like and never coerces types.
    /// </summary>
    private static bool SameTypeEquals(RuleValue a, RuleValue b)
    {
        // Values of different types are unequal except a date paired with a string that parses to
        // the same date.
        if (a.Type != b.Type)
        {
            // Date/string interchange mirrors scalar equality coercion.
            return (a is DateValue && b is StringValue || a is StringValue && b is DateValue)
                && a.TryGetDate(out var da) && b.TryGetDate(out var db) && da == db;
        }

        return a.Equals(b);
    }

    private static EvaluationException TypeMismatch(string opToken, RuleValue l, RuleValue r)
        => new($"Operator '{opToken}' cannot be applied to {l.Type.ToString().ToLowerInvariant()} ({l.ToDisplayString()}) and {r.Type.ToString().ToLowerInvariant()} ({r.ToDisplayString()}).");
}
