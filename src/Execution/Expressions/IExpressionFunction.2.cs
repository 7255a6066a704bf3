using System.Collections.Generic;

namespace Verdict.RuleEngine.Execution.Expressions;

public interface IExpressionFunction
{
    FunctionSignature Signature { get; }
    /// <summary>
    /// Arguments arrive already evaluated as RuleValue, in signature order.
    /// </summary>
    RuleValue Invoke(IReadOnlyList<RuleValue> args, FunctionContext context);
}
