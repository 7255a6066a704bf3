using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Execution.Expressions;

/// <summary>
/// One evaluated node with its value and evaluated children, kept so explanations can show what each operand
/// resolved to. <paramref name="Evaluated"/> is false for operands skipped by short-circuiting.
/// </summary>
public sealed record ResolvedExpression(
    Expression Expression,
    RuleValue Value,
    IReadOnlyList<ResolvedExpression> Children,
    bool Evaluated);

/// <summary>
/// The single failure type of evaluation (type mismatch, bad regex, division by zero, ...), so callers turn
/// any rule error into an outcome by catching one exception.
/// </summary>
public sealed class EvaluationException : Exception
{
    public EvaluationException(string message)
        : base(message)
    {
    }

    public EvaluationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
