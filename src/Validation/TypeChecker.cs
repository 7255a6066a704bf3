/*
 * Statically types rule-engine expression trees and records type problems as findings instead of
 * throwing. Check validates its arguments and hands off to Infer, which recurses through the tree.
 * Field and variable references are looked up in the supplied scope, and literals are typed from
 * their JSON node. Function calls and operations type their operands first, then check them
 * against the function signature or the operator category. Every finding is tagged with the
 * caller's node id and appended to the shared collection, so one call can report several errors
 * and warnings. Operands of Unknown type are skipped by the type checks rather than reported.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Execution.Expressions;

namespace Verdict.RuleEngine.Validation;

/// <summary>Infers the static type of a computation AST and reports mismatches.</summary>
public sealed class TypeChecker
{
    /// <summary>
    /// Source of function signatures. Every call name is looked up here when a function call is
    /// typed.
    /// </summary>
    private readonly FunctionRegistry _functions;

    public TypeChecker(FunctionRegistry? functions = null)
    {
        // With no registry passed, the default registry is used, so one is only needed to type
        // calls against a different set of functions.
        _functions = functions ?? FunctionRegistry.Default;
    }

    /// <summary>
    /// Returns the inferred type of the whole expression and appends problems to findings, leaving
    /// the caller to decide how to treat errors versus warnings. nodeId is used only to tag those
    /// findings.
    /// </summary>
    public StaticType Check(Expression expression, ITypeScope scope,
        string nodeId, ICollection<ValidationFinding> findings)
    {
        ArgumentNullException.ThrowIfNull(expression);
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(findings);
        return Infer(expression, scope, nodeId, findings);
    }

    /// <summary>
    /// A value of unknown type is assignable to anything: rules legitimately branch on
    /// runtime shape.
    /// </summary>
    public static bool IsAssignable(StaticType actual, FieldType expected)
    {
        if (!actual.IsKnown)
        {
            return true;
        }

        // The field type is mapped into the rule value type enum so both sides can be compared
        // directly. A String actual against a Date field fails this test but still passes the
        // return below.
        var wanted = expected.ToRuleValueType();
        if (actual.Type == wanted)
        {
            return true;
        }

        // Dates travel as strings; a date-to-date binding must not be a type error.
        return wanted == RuleValueType.Date && actual.Type == RuleValueType.String;
    }

    private StaticType Infer(Expression expr, ITypeScope scope, string nodeId,
        ICollection<ValidationFinding> findings)
    {
        // Each branch returns a type and may add findings. Node kinds not matched here type as
        // Unknown and add no finding.
        switch (expr)
        {
            case FieldOperand field:
                return ResolvePath(field.Path, scope, nodeId, findings);
            case VariableOperand variable:
                // Variables share the scope's path namespace under a vars prefix. A variable named
                // total is resolved as vars.total and reported under that path if it is missing.
                return ResolvePath("vars." + variable.Name, scope, nodeId, findings);
            case AccumulatorOperand:
                // The accumulator is typed as a number without consulting the scope.
                return StaticType.Known(RuleValueType.Number);
            case LiteralOperand literal:
                return LiteralType(literal.Value);
            case FunctionCall fn:
                return InferFunction(fn, scope, nodeId, findings);
            case Operation op:
                return InferOperation(op, scope, nodeId, findings);
            default:
                return StaticType.Unknown;
        }
    }

    private static StaticType ResolvePath(string path, ITypeScope scope, string nodeId,
        ICollection<ValidationFinding> findings)
    {
        var resolution = scope.Resolve(path);
        if (resolution.Found)
        {
            return resolution.Type;
        }
        // The scope's own code and message are used when it supplies them; otherwise a generic
        // unknown-field error names the path. Returning Unknown keeps the missing field from
        // causing a second mismatch at the enclosing operator.
        findings.Add(new ValidationFinding(
            resolution.Code ?? ValidationCodes.UnknownField,
            ValidationSeverity.Error,
            nodeId,
            resolution.Message ?? $"Unknown field '{path}'."));
        return StaticType.Unknown;
    }

    /// <summary>
    /// Both a missing node and an explicit JSON null type as NullLiteral, which comparisons warn
    /// about. A string literal stays String, but whether it parses as a date is recorded in its
    /// type. Other value kinds map directly, and anything unrecognised is Unknown.
    /// </summary>
    public static StaticType LiteralType(JsonNode? value) => value switch
    {
        null => StaticType.NullLiteral,
        JsonArray => StaticType.Known(RuleValueType.Array),
        JsonObject => StaticType.Known(RuleValueType.Object),
        JsonValue jv => jv.GetValueKind() switch
        {
            JsonValueKind.String => new StaticType(RuleValueType.String, false,
                RuleValue.TryParseDate(jv.GetValue<string>(), out _), null),
            JsonValueKind.Number => StaticType.Known(RuleValueType.Number),
            JsonValueKind.True or JsonValueKind.False => StaticType.Known(RuleValueType.Bool),
            JsonValueKind.Null => StaticType.NullLiteral,
            _ => StaticType.Unknown
        },
        _ => StaticType.Unknown
    };

    private StaticType InferFunction(FunctionCall fn, ITypeScope scope, string nodeId,
        ICollection<ValidationFinding> findings)
    {
        // Arguments are typed before the name lookup, so findings inside them are still reported
        // when the function itself is unknown.
        var args = fn.Args.Select(a => Infer(a, scope, nodeId, findings)).ToList();

        if (!_functions.TryGet(fn.Name, out var function))
        {
            findings.Add(new ValidationFinding(ValidationCodes.UnknownFunction,
                ValidationSeverity.Error, nodeId, $"Unknown function '{fn.Name}'."));
            return StaticType.Unknown;
        }

        var signature = function.Signature;
        // MaxArgs is ignored for variadic signatures. For example, 4 arguments to a 1..3 function
        // reports "expects 1..3 argument(s) but got 4". Argument typing continues after an arity
        // error.
        if (fn.Args.Count < signature.MinArgs ||
            (!signature.IsVariadic && fn.Args.Count > signature.MaxArgs))
        {
            var expected = signature.IsVariadic
                ? $"at least {signature.MinArgs}"
                : signature.MinArgs == signature.MaxArgs
                    ? $"{signature.MinArgs}"
                    : $"{signature.MinArgs}..{signature.MaxArgs}";
            findings.Add(new ValidationFinding(ValidationCodes.FunctionArity,
                ValidationSeverity.Error, nodeId,
                $"Function '{fn.Name}' expects {expected} argument(s) but got {fn.Args.Count}."));
        }

        // Becomes true if any argument is nullable. It is only consulted when the signature has a
        // fixed return type.
        var nullable = false;
        for (var i = 0; i < args.Count; i++)
        {
            nullable |= args[i].Nullable;
            var allowedTypes = signature.ParameterTypeAt(i);
            // A null list means the parameter position is untyped and accepts anything. Unknown
            // arguments are also skipped.
            if (allowedTypes is null || !args[i].IsKnown)
            {
                continue;
            }

            // Dates are carried as strings, so a date parameter accepts a string —
            // the same allowance comparisons and array elements get.
            if (!allowedTypes.Contains(args[i].Type!.Value) &&
                !(allowedTypes.Contains(RuleValueType.Date) && args[i].Type == RuleValueType.String))
            {
                findings.Add(new ValidationFinding(ValidationCodes.FunctionArgumentType,
                    ValidationSeverity.Error, nodeId,
                    $"Argument {i + 1} of '{fn.Name}' is {args[i].Describe()} but must be " +
                    $"{string.Join(" or ", allowedTypes.Select(a => a.ToString().ToLowerInvariant()))}."));
            }
        }

        if (signature.ReturnType is { } fixedReturn)
        {
            // A fixed return type is nullable when any argument is nullable.
            return StaticType.Known(fixedReturn, nullable);
        }

        // Polymorphic return: mirrors the type of the first known argument.
        var mirrored = args.FirstOrDefault(t => t.IsKnown);
        // With no known argument, the call types as Unknown.
        if (!mirrored.IsKnown)
        {
            return StaticType.Unknown;
        }
        // Unlike the fixed-return case, the result is nullable only when every argument is. For
        // example, (nullable number, number) yields a non-null number here, while the fixed-return
        // rule would make it nullable.
        return mirrored with { Nullable = args.All(t => t.Nullable) };
    }

    private StaticType InferOperation(Operation op, ITypeScope scope, string nodeId,
        ICollection<ValidationFinding> findings)
    {
        var info = OperatorInfo.Get(op.Op);
        // Operands are typed up front, so findings from nested expressions are emitted before this
        // operator's own checks.
        var args = op.Args.Select(a => Infer(a, scope, nodeId, findings)).ToList();
        var token = ExpressionPrinter.OperatorToken(op.Op);

        switch (info.Category)
        {
            case OperatorCategory.Comparison:
                // Comparison, membership and text operators read the first two operands. All three
                // yield bool whatever findings were added.
                CheckComparison(op, args[0], args[1], token, nodeId, findings);
                return StaticType.Known(RuleValueType.Bool);

            case OperatorCategory.Membership:
                CheckMembership(op, args[0], args[1], token, nodeId, findings);
                return StaticType.Known(RuleValueType.Bool);

            case OperatorCategory.Text:
                CheckText(op, args[0], args[1], token, nodeId, findings);
                return StaticType.Known(RuleValueType.Bool);

            case OperatorCategory.Range:
                for (var i = 0; i < args.Count; i++)
                {
                    var bound = args[i];
                    // Each known bound must be a number or date-like; Unknown bounds are skipped.
                    if (bound.IsKnown && bound.Type != RuleValueType.Number && !bound.IsDateLike)
                    {
                        findings.Add(Mismatch(nodeId,
                            $"Operand {i + 1} of 'between' is {bound.Describe()} but must be number or date."));
                    }
                }
                // This compares number-ness only: it flags a known bound that is numeric when the
                // value is not, or the reverse. For example, a number value with a date-string
                // bound is reported, while a date value with a string bound is not. The message
                // names the second and third operands as the bounds.
                if (args[0].IsKnown && args.Skip(1).Any(bound => bound.IsKnown &&
                    args[0].Type == RuleValueType.Number != (bound.Type == RuleValueType.Number)))
                {
                    findings.Add(Mismatch(nodeId,
                        $"'between' bounds ({args[1].Describe()}, {args[2].Describe()}) do not match the value type {args[0].Describe()}."));
                }
                return StaticType.Known(RuleValueType.Bool);

            case OperatorCategory.NullCheck:
                // Null checks are legal against any operand, untyped included.
                return StaticType.Known(RuleValueType.Bool);

            case OperatorCategory.Logical:
                for (var i = 0; i < args.Count; i++)
                {
                    var operand = args[i];
                    // Only known non-bool operands are reported, and the result is bool even after
                    // a mismatch.
                    if (operand.IsKnown && operand.Type != RuleValueType.Bool)
                    {
                        findings.Add(Mismatch(nodeId,
                            $"Operand {i + 1} of '{token}' is {operand.Describe()} but must be bool."));
                    }
                }
                return StaticType.Known(RuleValueType.Bool);

            case OperatorCategory.Arithmetic:
                for (var i = 0; i < args.Count; i++)
                {
                    var operand = args[i];
                    if (operand.IsKnown && operand.Type != RuleValueType.Number)
                    {
                        findings.Add(Mismatch(nodeId,
                            $"Operand {i + 1} of '{token}' is {operand.Describe()} but must be number."));
                    }
                }
                // The result is nullable if any operand is, so a nullable field plus 1 types as a
                // nullable number.
                return StaticType.Known(RuleValueType.Number, args.Any(t => t.Nullable));

            default:
                return StaticType.Unknown;
        }
    }

    private static void CheckComparison(Operation op, StaticType l, StaticType r, string token,
        string nodeId, ICollection<ValidationFinding> findings)
    {
        // A null literal on either side ends the check with a warning, so no allowed-value or type
        // checks run for that comparison.
        if (l.IsNullLiteral || r.IsNullLiteral)
        {
            findings.Add(new ValidationFinding(ValidationCodes.CoercibleComparison,
                ValidationSeverity.Warning, nodeId,
                $"Comparison '{token}' against a null literal is always false; use is_null / is_not_null."));
            return;
        }

        // Runs in both directions, so field == 'x' and 'x' == field both check 'x' against the
        // field's allowed values. It also runs before the known-type guard below.
        CheckAllowedLiteral(op.Args[0], l, op.Args[1], nodeId, findings);
        CheckAllowedLiteral(op.Args[1], r, op.Args[0], nodeId, findings);

        if (!l.IsKnown || !r.IsKnown)
        {
            return;
        }

        // Only Eq and Ne are non-ordering; every other comparison operator is treated as ordering
        // its operands.
        var ordering = op.Op is not (ExpressionOperator.Eq or ExpressionOperator.Ne);

        // Date-vs-string comparisons are allowed (RuleValue parses on demand) but warned on:
        // it defers a type error to runtime. The pair is checked as a unit.
        if (l.IsDateLike && r.IsDateLike)
        {
            // Picks the first side that is a String not flagged as date-parsable. If neither side
            // qualifies, the pair is accepted without warning and without the checks below.
            StaticType? stringSide = null;
            if (l.Type == RuleValueType.String && !l.DateLike)
            {
                stringSide = l;
            }
            else if (r.Type == RuleValueType.String && !r.DateLike)
            {
                stringSide = r;
            }
            if (stringSide is not null)
            {
                findings.Add(new ValidationFinding(ValidationCodes.CoercibleComparison,
                    ValidationSeverity.Warning, nodeId,
                    $"'{token}' compares a date with a string that is parsed at runtime; " +
                    "a non-ISO value will fail evaluation."));
            }
            return;
        }

        // A known date against a known string is legal (just dynamic) — the same
        // allowance the function and array-index checks make.
        if ((l.Type == RuleValueType.Date && r.Type == RuleValueType.String) ||
            (r.Type == RuleValueType.Date && l.Type == RuleValueType.String))
        {
            // Reached only when the pair is not date-like on both sides. The same warning is
            // issued and no mismatch error is added.
            findings.Add(new ValidationFinding(ValidationCodes.CoercibleComparison,
                ValidationSeverity.Warning, nodeId,
                $"'{token}' compares a date with a string that is parsed at runtime; " +
                "a non-ISO value will fail evaluation."));
            return;
        }

        // Any other pair of differing known types is an error, such as number against string.
        if (l.Type != r.Type)
        {
            findings.Add(Mismatch(nodeId, $"'{token}' cannot compare {l.Describe()} with {r.Describe()}."));
            return;
        }

        // Matching types can still fail to order: bool, array and object support only == and !=.
        if (ordering && l.Type is RuleValueType.Bool or RuleValueType.Array or RuleValueType.Object)
        {
            findings.Add(Mismatch(nodeId, $"'{token}' cannot order values of type {l.Describe()}."));
        }
    }

    private static void CheckAllowedLiteral(Expression fieldSide, StaticType fieldType,
        Expression literalSide, string nodeId, ICollection<ValidationFinding> findings)
    {
        // Applies only when the field type carries an allowed-values list and the other side is a
        // string literal. Numeric literals and computed values skip it.
        if (fieldType.AllowedValues is null ||
            literalSide is not LiteralOperand { Value: JsonValue jsonText } ||
            jsonText.GetValueKind() != JsonValueKind.String)
        {
            return;
        }

        var text = jsonText.GetValue<string>();
        // Array.IndexOf uses exact string equality, so 'Gold' does not match 'gold'.
        if (Array.IndexOf(fieldType.AllowedValues, text) < 0)
        {
            findings.Add(new ValidationFinding(ValidationCodes.LiteralNotAllowed,
                ValidationSeverity.Warning, nodeId,
                $"'{text}' is not an allowed value of {ExpressionPrinter.Print(fieldSide)} " +
                $"({string.Join(", ", fieldType.AllowedValues)})."));
        }
    }

    private static void CheckMembership(Operation op, StaticType l, StaticType r, string token,
        string nodeId, ICollection<ValidationFinding> findings)
    {
        // An Unknown right side is given the benefit of the doubt. A known non-array is an error
        // and stops all further membership checks.
        if (r.IsKnown && r.Type != RuleValueType.Array)
        {
            findings.Add(new ValidationFinding(ValidationCodes.MembershipRightNotArray,
                ValidationSeverity.Error, nodeId,
                $"Right operand of '{token}' must be an array but is {r.Describe()}."));
            return;
        }

        // A literal right-hand array exposes its elements; a vars/field/function reference or
        // a computed array types as untyped, so element checks only run against literals.
        if (l.IsKnown && op.Args[1] is LiteralOperand { Value: JsonArray array } && array.Count > 0)
        {
            // Null elements are dropped first, so [null, 1] against a string field is judged by 1
            // alone. An all-null array produces no mismatch.
            var elementTypes = array.Select(node => LiteralType(node))
                .Where(t => !t.IsNullLiteral).ToList();

            // Reported only when no element fits, so a mixed array like [1, 'a'] passes against
            // either a number or a string. A date-like left operand also accepts date-like
            // elements.
            if (elementTypes.Count > 0 && elementTypes.All(t =>
                    t.Type != l.Type && !(l.IsDateLike && t.IsDateLike)))
            {
                findings.Add(Mismatch(nodeId,
                    $"No element of the '{token}' array has the type of the left operand ({l.Describe()})."));
            }

            // The array holds values outside the field's allowed values.
            if (l.AllowedValues is not null)
            {
                foreach (var element in array)
                {
                    // Each string element outside the allowed list gets its own warning;
                    // non-string elements are ignored here.
                    if (element is JsonValue ev && ev.GetValueKind() == JsonValueKind.String &&
                        Array.IndexOf(l.AllowedValues, ev.GetValue<string>()) < 0)
                    {
                        findings.Add(new ValidationFinding(ValidationCodes.LiteralNotAllowed,
                            ValidationSeverity.Warning, nodeId,
                            $"'{ev.GetValue<string>()}' is not an allowed value of " +
                            $"{ExpressionPrinter.Print(op.Args[0])} ({string.Join(", ", l.AllowedValues)})."));
                    }
                }
            }
        }
    }

    private static void CheckText(Operation op, StaticType l, StaticType r, string token,
        string nodeId, ICollection<ValidationFinding> findings)
    {
        // 'contains' also tests array membership; the other text operators accept only strings.
        var containsArray = op.Op == ExpressionOperator.Contains && l.Type == RuleValueType.Array;

        if (l.IsKnown && l.Type != RuleValueType.String && !containsArray)
        {
            findings.Add(Mismatch(nodeId,
                $"Left operand of '{token}' is {l.Describe()} but must be string" +
                $"{(op.Op == ExpressionOperator.Contains ? " or array" : string.Empty)}."));
        }

        if (!containsArray && r.IsKnown && r.Type != RuleValueType.String)
        {
            findings.Add(Mismatch(nodeId, $"Right operand of '{token}' is {r.Describe()} but must be string."));
        }

        // A literal pattern is compiled through the evaluator's own regex lookup, so invalid
        // syntax becomes a validation error. Non-literal patterns are not checked here.
        if (op.Op == ExpressionOperator.Regex &&
            op.Args[1] is LiteralOperand { Value: JsonValue jv } &&
            jv.GetValueKind() == JsonValueKind.String)
        {
            var pattern = jv.GetValue<string>();
            try
            {
                _ = ExpressionEvaluator.GetRegex(pattern);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            {
                findings.Add(new ValidationFinding(ValidationCodes.InvalidRegex,
                    ValidationSeverity.Error, nodeId, $"Regex '{pattern}' is invalid: {ex.Message}"));
            }
        }
    }

    /// <summary>
    /// Shared constructor for error-severity type-mismatch findings.
    /// </summary>
    private static ValidationFinding Mismatch(string nodeId, string message)
        => new(ValidationCodes.TypeMismatch, ValidationSeverity.Error, nodeId, message);
}
