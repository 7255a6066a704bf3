/*
 * The runtime kinds a rule value can take, with a separate Date kind next to the JSON kinds.
 */
using System;

namespace Verdict.RuleEngine.Execution.Expressions;

public enum RuleValueType
{
    Null, String, Number, Bool, Date, Array, Object
}
