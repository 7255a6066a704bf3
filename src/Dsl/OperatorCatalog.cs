namespace Verdict.RuleEngine.Dsl;

/// <summary>
/// Arity states how many operands an operator takes; Variadic means any count.
/// </summary>
public enum OperatorArity { Unary, Binary, Ternary, Variadic }

public enum OperatorCategory { Comparison, Membership, Text, Range, NullCheck, Logical, Arithmetic }
