namespace Verdict.RuleEngine.Execution.Expressions;

/// <summary>
/// Describes the arity and operand types for an expression function (<c>abs(x)</c>,
/// <c>max(a, b)</c>, variadic <c>concat(...)</c>, etc.). The compiler uses this to accept or
/// reject <see cref="Dsl.ExpressionKind.Function"/> nodes whose name resolves to one of the
/// engine-registered functions, and to pin the static type of the result for downstream binary
/// and conditional operators.
/// </summary>
/// <remarks>
/// Arity semantics:
/// <list type="bullet">
///   <item><c>MinArgs</c> and <c>MaxArgs</c> bound the number of operands. <c>MaxArgs = -1</c>
///   means unbounded (variadic).</item>
///   <item><c>ParameterTypes</c> describes the operand type per position. The signature also
///   supports "rest" semantics: the last entry in <c>ParameterTypes</c> applies to all
///   positions <c>>= ParameterTypes.Count</c>. A scalar function with a single entry uses it
///   for every operand; a fixed-two-arg function uses two entries; a variadic function with
///   <c>ParameterTypes = [[String]]</c> uses String for all positions.</item>
///   <item><c>ReturnType</c> is the result type. Functions that can return more than one type
///   set it to <c>null</c>; the compiler keeps those expressions runtime-checked.</item>
/// </list>
/// </remarks>
public sealed record FunctionSignature(
    string Name,
    int MinArgs,
    int MaxArgs,
    IReadOnlyList<IReadOnlyList<RuleValueType>> ParameterTypes,
    RuleValueType? ReturnType)
{
    /// <summary>True when the function accepts an unbounded number of operands.</summary>
    public bool IsVariadic => MaxArgs < 0;

    /// <summary>
    /// Returns the accepted operand types at <paramref name="index"/>, falling back to the last
    /// entry for positions past the end; <c>null</c> when no parameter types are declared.
    /// </summary>
    public IReadOnlyList<RuleValueType>? ParameterTypeAt(int index)
    {
        // Checked first so the fallback below never reads index -1 on an empty list; callers get
        // null instead.
        if (ParameterTypes.Count == 0)
        {
            return null;
        }

        // Rest semantics: with two declared entries, index 4 returns entry 1, so the last entry
        // covers every later operand of a variadic call.
        if (index >= ParameterTypes.Count)
        {
            return ParameterTypes[ParameterTypes.Count - 1];
        }

        // A negative index is not redirected and goes straight to the list indexer, so callers
        // must pass a non-negative index.
        return ParameterTypes[index];
    }
}
