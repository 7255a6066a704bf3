using System.Text;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Execution.Expressions;

/// <summary>
/// The one expression printer. Two modes over the same grammar:
///
/// <list type="bullet">
///   <item><description><b>Canonical</b> (<see cref="Print"/>) — the value-free rule expression, byte-deterministic.
///     It is the rule hash's substrate and the <c>ExpressionText</c> a trace / replay step carries. Minimal
///     parentheses: precedence + right-operand associativity for the fixed grammar. Literals via the canonical JSON
///     serializer.</description></item>
///   <item><description><b>Resolved</b> (<see cref="PrintResolved"/>) — re-derives the canonical tree from the
///     evaluated node (never a second serializer); leaves carry resolved <see cref="RuleValue"/>s, variables,
///     accumulators and function calls print <c>name=value</c>, an arithmetic subtree keeps its <c>= value</c>.
///     Pure presentation, no reconstruction of the computation.</description></item>
/// </list>
/// </summary>
public static class ExpressionPrinter
{
    // Precedence scaffold: environment functions bind tightest, then the arithmetic ladder, then comparison (non-
    // associative), boolean atoms, not (unary, prefix-only grammar), and/or.
    private const int AtomPrecedence = 10;

    /// <summary>Prints a canonical <see cref="Expression"/> tree.</summary>
    public static string Print(Expression expression)
    {
        ArgumentNullException.ThrowIfNull(expression);
        var sb = new StringBuilder();
        // The root has no parent, so precedence 0 keeps any top-level operation from being wrapped
        // in parentheses.
        PrintCanonical(sb, expression, parentPrecedence: 0, rightOperand: false);
        return sb.ToString();
    }

    /// <summary>
    /// Prints an evaluated rule in resolved mode. Leaves show resolved values; operator arity is unchanged; an
    /// arithmetic subtree keeps its full canonical text plus <c>= value</c>. Field values flow through
    /// <paramref name="redactor"/> ⇒ <see cref="RuleValue.ToDisplayString"/>.
    /// A node that never evaluated prints canonically (no values to show).
    /// </summary>
    public static string PrintResolved(ResolvedExpression resolved, IValueRedactor? redactor = null)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        var sb = new StringBuilder();
        // Passing topLevel=true means a root arithmetic operation prints bare, with no parentheses
        // and no "= value" suffix. Only nested arithmetic subtrees get those.
        PrintResolvedCore(sb, resolved, 0, false, true, redactor ?? NullValueRedactor.Instance);
        return sb.ToString();
    }

    /// <summary>
    /// Collects the resolved evaluation as one flat <c>path → resolved value</c> object. Fields are keyed by their
    /// path (<c>subject.amount</c>, <c>geo.country</c>, …), modification variables by <c>vars.&lt;name&gt;</c>,
    /// accumulators by <c>accumulators.&lt;name&gt;</c>, and function calls and arithmetic subtrees by their
    /// canonical text (<c>subject.amount + fee.amount</c>). Identical operands de-duplicate by path. The redactor
    /// decides a field's value (clear by default).
    /// </summary>
    public static JsonObject CollectResolvedValues(ResolvedExpression resolved, IValueRedactor? redactor = null)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        var into = new JsonObject();
        Collect(into, resolved, redactor ?? NullValueRedactor.Instance);
        return into;
    }

    /// <summary>The source operator token for <paramref name="op"/>.</summary>
    public static string OperatorToken(ExpressionOperator op) => op switch
    {
        ExpressionOperator.Add => "+",
        ExpressionOperator.Sub => "-",
        ExpressionOperator.Mul => "*",
        ExpressionOperator.Div => "/",
        _ => OperatorInfo.Get(op).Token,
    };

    private static int Precedence(ExpressionOperator op) => op switch
    {
        ExpressionOperator.Or => 1,
        ExpressionOperator.And => 2,
        ExpressionOperator.Not => 3, // unary prefix: sits between and/or and comparison
        ExpressionOperator.Add or ExpressionOperator.Sub => 5,
        ExpressionOperator.Mul or ExpressionOperator.Div => 6,
        _ => 4, // comparison (non-associative)
    };

    // A child binding at the same tier as its parent but on the right-operand side of an arithmetic operator
    // (+ - * / chains re-parse left-grouped, so a right-grouped child keeps its parentheses to re-parse to the
    // same tree); and/or are associative, so they never wrap themselves.
    private static bool NeedsParens(Expression child, int parentPrecedence, bool rightOperand, ExpressionOperator? parentOp)
    {
        // Leaves and function calls never need parentheses: operands are atomic, and a call's own
        // parentheses already delimit it.
        if (child is not Operation childOperation)
        {
            return false;
        }

        var childPrecedence = Precedence(childOperation.Op);
        // A looser child under a tighter parent must be grouped. For example, Add (5) under Mul
        // (6) prints "(a + b) * c".
        if (childPrecedence < parentPrecedence)
        {
            return true;
        }

        // Equal precedence only wraps on the right of an arithmetic operator. "a + (b - c)" keeps
        // its grouping, while "(a + b) - c" prints as "a + b - c". And/Or pass rightOperand=true but
        // never match here, so they don't wrap.
        return childPrecedence == parentPrecedence && rightOperand
               && parentOp is ExpressionOperator.Add or ExpressionOperator.Sub or ExpressionOperator.Mul or ExpressionOperator.Div;
    }

    private static void PrintCanonical(StringBuilder sb, Expression expr, int parentPrecedence, bool rightOperand, ExpressionOperator? parentOp = null)
    {
        switch (expr)
        {
            case FieldOperand field:
                sb.Append(field.Path);
                break;

            case LiteralOperand literal:
                // Literals go through the canonical JSON serializer, so the text stays byte-stable
                // for hashing.
                sb.Append(CanonicalJson.Serialize(literal.Value, false));
                break;

            case VariableOperand variable:
                sb.Append(EvaluationScope.VarsPrefix).Append('.').Append(variable.Name);
                break;

            case AccumulatorOperand accumulator:
                sb.Append(EvaluationScope.AccumulatorsPrefix).Append('.').Append(accumulator.Name);
                break;

            case FunctionCall functionCall:
                sb.Append(functionCall.Name).Append('(');
                for (var i = 0; i < functionCall.Args.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(", ");
                    }

                    // Each argument is already separated by commas and the call's parentheses, so
                    // it prints at precedence 0 and is never wrapped.
                    PrintCanonical(sb, functionCall.Args[i], 0, false);
                }

                sb.Append(')');
                break;

            case Operation operation:
            {
                // The wrap decision uses the parent's precedence and operator, which this node's
                // own caller passed in.
                var wrap = NeedsParens(operation, parentPrecedence, rightOperand, parentOp);
                if (wrap)
                {
                    sb.Append('(');
                }

                // This node's operator is passed down as parentOp, so NeedsParens can apply the
                // arithmetic right-operand rule to its children.
                PrintOperation(sb, operation, (b, child, prec, right) => PrintCanonical(b, child, prec, right, operation.Op));

                if (wrap)
                {
                    sb.Append(')');
                }

                break;
            }

            default:
                // An expression type the printer doesn't recognise prints as "?" instead of
                // throwing.
                sb.Append('?');
                break;
        }
    }

    private static void PrintOperation(StringBuilder sb, Operation op, Action<StringBuilder, Expression, int, bool> printChild)
    {
        var prec = Precedence(op.Op);
        switch (op.Op)
        {
            case ExpressionOperator.Not:
                sb.Append("not ");
                // Not prints at its own precedence (3), so an And/Or operand gets parentheses,
                // e.g. "not (a and b)".
                printChild(sb, op.Args[0], prec, false);
                break;

            case ExpressionOperator.IsNull:
                printChild(sb, op.Args[0], prec, false);
                sb.Append(" is null");
                break;

            case ExpressionOperator.IsNotNull:
                printChild(sb, op.Args[0], prec, false);
                sb.Append(" is not null");
                break;

            case ExpressionOperator.Between:
                printChild(sb, op.Args[0], prec, false);
                sb.Append(" between [");
                // The bounds sit inside "[...]" separators, so they print at precedence 0 and
                // never get extra parentheses.
                printChild(sb, op.Args[1], 0, false);
                sb.Append(", ");
                printChild(sb, op.Args[2], 0, false);
                sb.Append(']');
                break;

            case ExpressionOperator.And:
            case ExpressionOperator.Or:
                for (var i = 0; i < op.Args.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(' ').Append(OperatorToken(op.Op)).Append(' ');
                    }

                    // Only operands after the first are flagged as right operands. For And/Or this
                    // never causes wrapping, because NeedsParens limits same-tier wrapping to
                    // arithmetic.
                    printChild(sb, op.Args[i], prec, i > 0);
                }

                break;

            default:
                printChild(sb, op.Args[0], prec, false);
                sb.Append(' ').Append(OperatorToken(op.Op)).Append(' ');
                // The right operand is flagged so that a same-precedence arithmetic child on
                // this side gets parentheses.
                printChild(sb, op.Args[1], prec, true);
                break;
        }
    }

    private static void PrintResolvedCore(StringBuilder sb, ResolvedExpression r, int parentPrecedence, bool rightOperand, bool topLevel, IValueRedactor redactor, ExpressionOperator? parentOp = null)
    {
        // A node that was never evaluated has no value to show, so it falls back to canonical
        // text, including its whole subtree.
        if (!r.Evaluated)
        {
            PrintCanonical(sb, r.Expression, parentPrecedence, rightOperand, parentOp);
            return;
        }

        switch (r.Expression)
        {
            case FieldOperand field:
                // The redactor sees a field's value before display; literals, variables and
                // accumulators are not passed through it.
                sb.Append(redactor.RedactField(field.Path, r.Value).ToDisplayString());
                break;

            case LiteralOperand:
                sb.Append(r.Value.ToDisplayString());
                break;

            case VariableOperand variable:
                sb.Append(EvaluationScope.VarsPrefix).Append('.').Append(variable.Name).Append('=').Append(r.Value.ToDisplayString());
                break;

            case AccumulatorOperand accumulator:
                sb.Append(EvaluationScope.AccumulatorsPrefix).Append('.').Append(accumulator.Name).Append('=').Append(r.Value.ToDisplayString());
                break;

            case FunctionCall functionCall:
                sb.Append(functionCall.Name).Append('(');
                for (var i = 0; i < r.Children.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(", ");
                    }

                    // A function call's arguments pair with r.Children by position. Unlike
                    // operations, there is no identity lookup here.
                    PrintResolvedCore(sb, r.Children[i], 0, false, false, redactor);
                }

                sb.Append(")=").Append(r.Value.ToDisplayString());
                break;

            case Operation operation:
            {
                // A nested arithmetic subtree keeps its source text + = value.
                var arithmeticSubtree = OperatorInfo.Get(operation.Op).Category == OperatorCategory.Arithmetic && !topLevel;
                // A nested arithmetic subtree is always parenthesised so its "=value" attaches to
                // the whole group, e.g. "(a + b)=5", even where precedence alone wouldn't need
                // parentheses.
                var wrap = arithmeticSubtree || NeedsParens(operation, parentPrecedence, rightOperand, parentOp);
                if (wrap)
                {
                    sb.Append('(');
                }

                // Children resolve by reference identity of the operand within the operation's arguments.
                var children = r.Children;
                PrintOperation(sb, operation, (b, child, prec, right) =>
                {
                    // The resolved child is found by reference identity in operation.Args. If the
                    // same instance appears twice, both positions print the first match's resolved
                    // value.
                    var index = IndexOf(operation.Args, child);
                    PrintResolvedCore(b, children[index], prec, right, false, redactor, operation.Op);
                });

                if (wrap)
                {
                    sb.Append(')');
                }

                if (arithmeticSubtree)
                {
                    // The suffix follows the closing parenthesis, so it labels the entire subtree.
                    sb.Append('=').Append(r.Value.ToDisplayString());
                }

                break;
            }

            default:
                sb.Append('?');
                break;
        }
    }

    private static int IndexOf(IReadOnlyList<Expression> args, Expression child)
    {
        for (var i = 0; i < args.Count; i++)
        {
            // Reference equality, not value equality: two distinct but equal operands still map to
            // their own positions.
            if (ReferenceEquals(args[i], child))
            {
                return i;
            }
        }

        // Reached only when a printed child isn't one of this operation's argument instances.
        throw new InvalidOperationException("Operand not found in operation.");
    }

    private static void Collect(JsonObject into, ResolvedExpression r, IValueRedactor redactor)
    {
        // Unevaluated nodes and their whole subtree contribute nothing to the collected object.
        if (!r.Evaluated)
        {
            return;
        }

        switch (r.Expression)
        {
            case FieldOperand field:
                // Keys are assigned by indexer, so a repeated path overwrites the earlier entry
                // (last visit wins) instead of throwing on a duplicate key.
                into[field.Path] = redactor.RedactField(field.Path, r.Value).ToJson();
                return;

            case VariableOperand variable:
                into["vars." + variable.Name] = r.Value.ToJson();
                return;

            case AccumulatorOperand accumulator:
                into["accumulators." + accumulator.Name] = r.Value.ToJson();
                return;

            // Children are collected before the call's own key is written. The call is keyed by
            // its canonical text, e.g. "f(subject.amount)".
            case FunctionCall:
                foreach (var child in r.Children)
                {
                    Collect(into, child, redactor);
                }

                into[Print(r.Expression)] = r.Value.ToJson();
                return;

            case Operation operation:
                foreach (var child in r.Children)
                {
                    Collect(into, child, redactor);
                }

                // Arithmetic subtrees are keyed by their exact canonical text.
                if (OperatorInfo.Get(operation.Op).Category == OperatorCategory.Arithmetic)
                {
                    // Only arithmetic operations get a key; comparisons and boolean operators
                    // contribute just their operands.
                    into[Print(r.Expression)] = r.Value.ToJson();
                }

                return;

            default:
                // Literals land here, so constants never appear in the collected object.
                return;
        }
    }
}
