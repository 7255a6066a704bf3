/*
 * Turns canonical expression text back into an expression tree by recursive descent. Parse skips
 * leading whitespace, calls ParseOr and requires that only whitespace is left. Each precedence
 * level calls the next tighter one for its operands and loops on its own operators, so chains
 * build left to right. ParsePrimary, at the bottom, reads literals, calls, paths and parenthesised
 * groups, and re-enters ParseOr for inner expressions. All levels share one Parser cursor that
 * moves forward, except where it is rewound after lookahead or before an error, so the error
 * position points at the offending token.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Execution.Expressions;

/// <summary>
/// Reads the canonical expression text that <see cref="ExpressionPrinter.Print"/> writes, so a reasonText
/// placeholder can be written exactly as a trace shows an expression and prints back to the same text.
/// Precedence mirrors the printer: or &lt; and &lt; not &lt; comparison &lt; + - &lt; * /.
/// </summary>
public static class TemplateExpressionParser
{
    /// <summary>Word tokens that can never start a field path, so the grammar stays unambiguous.</summary>
    private static readonly HashSet<string> Keywords = new(StringComparer.Ordinal)
    {
        "and", "or", "not", "in", "not_in", "contains", "starts_with", "ends_with", "matches",
        "between", "is", "true", "false", "null",
    };

    /// <summary>Infix comparison-tier tokens, taken from the catalog so they match what the printer writes.</summary>
    private static readonly Dictionary<string, ExpressionOperator> ComparisonTokens = BuildComparisonTokens();

    /// <summary>Parses one expression; anything left over, or nothing at all, is a <see cref="FormatException"/>.</summary>
    public static Expression Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var parser = new Parser(text);
        // Whitespace-only text counts as empty, so "   " fails here rather than with a vaguer
        // operand error.
        parser.SkipWhitespace();
        if (parser.AtEnd)
        {
            throw new FormatException("Expression is empty.");
        }

        var expression = parser.ParseOr();
        parser.SkipWhitespace();
        // Leftover text means the grammar stopped early: for "a b" the field a is read, and 'b' at
        // position 2 is reported as unexpected.
        if (!parser.AtEnd)
        {
            throw parser.Error("Unexpected text");
        }

        return expression;
    }

    private static Dictionary<string, ExpressionOperator> BuildComparisonTokens()
    {
        var tokens = new Dictionary<string, ExpressionOperator>(StringComparer.Ordinal);
        foreach (var op in Enum.GetValues<ExpressionOperator>())
        {
            var info = OperatorInfo.Get(op);
            // Binary operators outside arithmetic are exactly the printer's comparison tier.
            if (info.Arity == OperatorArity.Binary && info.Category != OperatorCategory.Arithmetic)
            {
                // When two operators share a token, the indexer keeps the later one in enum order
                // instead of throwing.
                tokens[info.Token] = op;
            }
        }

        return tokens;
    }

    private static bool IsWordStart(char c) => char.IsAsciiLetter(c) || c == '_';

    private static bool IsWordChar(char c) => char.IsAsciiLetterOrDigit(c) || c == '_';

    /// <summary>Cursor over the text; one instance per parse.</summary>
    private sealed class Parser(string text)
    {
        /// <summary>
        /// Index of the next unread char; the parse methods advance it, and the scanners rewind it
        /// to a literal's start before reporting a failure.
        /// </summary>
        private int _pos;

        public bool AtEnd => _pos >= text.Length;

        /// <summary>
        /// The position reported is wherever the cursor is at the time of the call, so callers
        /// rewind first when the error should point at a token's start.
        /// </summary>
        public FormatException Error(string reason) => AtEnd
            ? new FormatException($"{reason}: unexpected end of expression at position {_pos.ToString(CultureInfo.InvariantCulture)}.")
            : new FormatException($"{reason}: unexpected '{text[_pos]}' at position {_pos.ToString(CultureInfo.InvariantCulture)}.");

        public void SkipWhitespace()
        {
            while (_pos < text.Length && char.IsWhiteSpace(text[_pos]))
            {
                _pos++;
            }
        }

        public Expression ParseOr()
        {
            var first = ParseAnd();
            List<Expression>? args = null;
            // For "a or b or c", the loop adds b and c to [a], giving one Or with three operands
            // instead of nested pairs; a lone operand passes through unwrapped.
            while (TryWord("or"))
            {
                args ??= [first];
                args.Add(ParseAnd());
            }

            // A chain becomes one variadic operation, which the printer writes back unchanged.
            return args is null ? first : new Operation(ExpressionOperator.Or, args);
        }

        private Expression ParseAnd()
        {
            var first = ParseNot();
            List<Expression>? args = null;
            while (TryWord("and"))
            {
                args ??= [first];
                args.Add(ParseNot());
            }

            return args is null ? first : new Operation(ExpressionOperator.And, args);
        }

        /// <summary>
        /// Not sits above comparison, so "not a is null" reads as not (a is null).
        /// </summary>
        private Expression ParseNot()
        {
            // The printer writes "not not x" for a nested not, so the operand is itself a not-level expression.
            return TryWord("not")
                ? new Operation(ExpressionOperator.Not, [ParseNot()])
                : ParseComparison();
        }

        private Expression ParseComparison()
        {
            var left = ParseAdditive();
            // The loop lets several postfix forms follow one operand: "x OP y OP z" nests as (x OP
            // y) OP z, and "a is null is null" wraps twice.
            while (true)
            {
                // Comparison tokens are tried before "is"; a word that is not a comparison token
                // leaves the cursor where it was.
                if (TryComparisonToken(out var op))
                {
                    left = new Operation(op, [left, ParseAdditive()]);
                }
                else if (TryWord("is"))
                {
                    // TryWord matches whole words only, so "is nothing" fails at "nothing" instead
                    // of reading "not".
                    var negated = TryWord("not");
                    if (!TryWord("null"))
                    {
                        throw Error("Expected 'null' after 'is'");
                    }

                    left = new Operation(negated ? ExpressionOperator.IsNotNull : ExpressionOperator.IsNull, [left]);
                }
                else if (TryWord("between"))
                {
                    // Bounds are full expressions inside "[low, high]", not a JSON array literal.
                    Expect('[');
                    // The bounds re-enter ParseOr, so "x between [a + 1, b or c]" is accepted; the
                    // brackets are consumed by Expect, not by the JSON literal scanner.
                    var low = ParseOr();
                    Expect(',');
                    var high = ParseOr();
                    Expect(']');
                    left = new Operation(ExpressionOperator.Between, [left, low, high]);
                }
                else
                {
                    return left;
                }
            }
        }

        private Expression ParseAdditive()
        {
            var left = ParseMultiplicative();
            while (true)
            {
                // Whitespace is skipped before the sign, so "a -1" is Sub(a, 1); a minus at the
                // start of an operand belongs to a number instead, giving "a - -1" as Sub(a, -1).
                SkipWhitespace();
                if (TryChar('+'))
                {
                    left = new Operation(ExpressionOperator.Add, [left, ParseMultiplicative()]);
                }
                else if (TryChar('-'))
                {
                    left = new Operation(ExpressionOperator.Sub, [left, ParseMultiplicative()]);
                }
                else
                {
                    return left;
                }
            }
        }

        private Expression ParseMultiplicative()
        {
            var left = ParsePrimary();
            while (true)
            {
                // This mirrors ParseAdditive one tier tighter: "a + b * c" keeps b * c together,
                // and "a / b / c" nests as (a / b) / c.
                SkipWhitespace();
                if (TryChar('*'))
                {
                    left = new Operation(ExpressionOperator.Mul, [left, ParsePrimary()]);
                }
                else if (TryChar('/'))
                {
                    left = new Operation(ExpressionOperator.Div, [left, ParsePrimary()]);
                }
                else
                {
                    return left;
                }
            }
        }

        private Expression ParsePrimary()
        {
            SkipWhitespace();
            if (AtEnd)
            {
                throw Error("Expected an operand");
            }

            // The first char picks the operand kind; a '-' always starts a number, so "-a" fails
            // with "Expected a number" rather than negating a.
            var c = text[_pos];
            if (c == '(')
            {
                _pos++;
                var inner = ParseOr();
                Expect(')');
                return inner;
            }

            if (c == '"')
            {
                return ParseLiteral(ScanString());
            }

            if (c == '-' || char.IsAsciiDigit(c))
            {
                return ParseLiteral(ScanNumber());
            }

            if (c is '[' or '{')
            {
                return ParseLiteral(ScanContainer());
            }

            if (!IsWordStart(c))
            {
                throw Error("Expected an operand");
            }

            // true, false and null are handed to the JSON parser from the word's start; null
            // yields a literal holding a null node.
            var start = _pos;
            var word = ReadWord();
            switch (word)
            {
                case "true":
                case "false":
                case "null":
                    return ParseLiteral(start);
            }

            if (Keywords.Contains(word))
            {
                // Rewinding first makes the error point at the keyword: "and x" reports 'a' at
                // position 0.
                _pos = start;
                throw Error($"Keyword '{word}' cannot start an operand");
            }

            // A space is allowed between a function name and its parenthesis, so "abs (x)" is a
            // call; the name is not checked against any function list here.
            var afterWord = _pos;
            SkipWhitespace();
            if (TryChar('('))
            {
                return new FunctionCall(word, ParseArguments());
            }

            // Path segments must follow the word directly; "a .b" is not a path.
            _pos = afterWord;

            var segments = new List<string> { word };
            // A dot continues the path only when a letter, underscore or digit follows it
            // directly, so in "a." the path stops before the dot and Parse rejects the leftover.
            while (_pos + 1 < text.Length && text[_pos] == '.')
            {
                var next = text[_pos + 1];
                if (IsWordStart(next))
                {
                    _pos++;
                    segments.Add(ReadWord());
                }
                else if (char.IsAsciiDigit(next))
                {
                    // Digit segments index arrays (items.0); they never start a path.
                    _pos++;
                    var digitsStart = _pos;
                    while (_pos < text.Length && char.IsAsciiDigit(text[_pos]))
                    {
                        _pos++;
                    }

                    // Digit and word segments may mix: "items.0.name" gives the segments items, 0
                    // and name.
                    segments.Add(text[digitsStart.._pos]);
                }
                else
                {
                    break;
                }
            }

            // Only a two-segment path whose first segment equals EvaluationScope.VarsPrefix or
            // AccumulatorsPrefix becomes a variable or accumulator reference; a longer path with
            // the same prefix stays a field path.
            if (segments.Count == 2 && string.Equals(segments[0], EvaluationScope.VarsPrefix, StringComparison.Ordinal))
            {
                return new VariableOperand(segments[1]);
            }

            if (segments.Count == 2 && string.Equals(segments[0], EvaluationScope.AccumulatorsPrefix, StringComparison.Ordinal))
            {
                return new AccumulatorOperand(segments[1]);
            }

            return new FieldOperand(string.Join('.', segments));
        }

        private List<Expression> ParseArguments()
        {
            var args = new List<Expression>();
            SkipWhitespace();
            // An immediately closing parenthesis gives an empty list; argument counts are not
            // checked here.
            if (TryChar(')'))
            {
                return args;
            }

            while (true)
            {
                args.Add(ParseOr());
                SkipWhitespace();
                if (TryChar(')'))
                {
                    return args;
                }

                // A trailing comma, as in "f(a,)", fails in the next ParsePrimary with "Expected
                // an operand" at the ')'.
                Expect(',');
            }
        }

        /// <summary>
        /// The JSON parser reads the literal text so escapes and number forms follow JSON exactly; the scanners
        /// only find where the literal ends.
        /// </summary>
        private LiteralOperand ParseLiteral(int start)
        {
            try
            {
                // The slice runs from the literal's start to where the scanner left the cursor, so
                // "1.2.3" is scanned whole and rejected here.
                return new LiteralOperand(JsonNode.Parse(text[start.._pos]));
            }
            catch (Exception exception) when (exception is JsonException or ArgumentException)
            {
                _pos = start;
                throw new FormatException(
                    $"Invalid literal at position {start.ToString(CultureInfo.InvariantCulture)}: {exception.Message}", exception);
            }
        }

        private int ScanString()
        {
            var start = _pos;
            // Steps over the opening quote; a backslash skips the char after it, so an escaped
            // quote does not end the string.
            _pos++;
            while (_pos < text.Length)
            {
                var c = text[_pos++];
                if (c == '\\')
                {
                    _pos++;
                }
                else if (c == '"')
                {
                    // Returns the position of the opening quote, with the cursor just past the
                    // closing one.
                    return start;
                }
            }

            _pos = start;
            throw Error("Unterminated string literal");
        }

        private int ScanNumber()
        {
            var start = _pos;
            if (text[_pos] == '-')
            {
                _pos++;
            }

            if (_pos >= text.Length || !char.IsAsciiDigit(text[_pos]))
            {
                throw Error("Expected a number");
            }

            // Greedy over digits, dots and exponent letters, plus a sign right after e or E;
            // whether the form is valid is left to the JSON parser. For "1-2" the scan stops at
            // '-', which ParseAdditive then reads as subtraction, while "1e-2" is one token.
            while (_pos < text.Length)
            {
                var c = text[_pos];
                var exponentSign = c is '+' or '-' && text[_pos - 1] is 'e' or 'E';
                if (!char.IsAsciiDigit(c) && c is not ('.' or 'e' or 'E') && !exponentSign)
                {
                    break;
                }

                _pos++;
            }

            return start;
        }

        private int ScanContainer()
        {
            var start = _pos;
            // Depth counts brackets and braces together without matching their kinds, so "[1}"
            // scans as complete and only the JSON parser rejects it.
            var depth = 0;
            while (_pos < text.Length)
            {
                var c = text[_pos];
                if (c == '"')
                {
                    ScanString();
                    continue;
                }

                _pos++;
                if (c is '[' or '{')
                {
                    depth++;
                }
                else if (c is ']' or '}' && --depth == 0)
                {
                    return start;
                }
            }

            // Reached when the text ends before the depth returns to zero, e.g. "[1, [2]".
            _pos = start;
            throw Error("Unterminated literal");
        }

        private string ReadWord()
        {
            var start = _pos;
            while (_pos < text.Length && IsWordChar(text[_pos]))
            {
                _pos++;
            }

            return text[start.._pos];
        }

        /// <summary>Consumes <paramref name="word"/> only as a whole word, so "or" never matches the start of "order".</summary>
        private bool TryWord(string word)
        {
            SkipWhitespace();
            // The second test looks one char past the word; at the end of the text there is
            // nothing to extend it.
            if (string.CompareOrdinal(text, _pos, word, 0, word.Length) != 0
                || (_pos + word.Length < text.Length && IsWordChar(text[_pos + word.Length])))
            {
                return false;
            }

            _pos += word.Length;
            return true;
        }

        private bool TryComparisonToken(out ExpressionOperator op)
        {
            SkipWhitespace();
            op = default;
            if (AtEnd)
            {
                return false;
            }

            string token;
            if (IsWordStart(text[_pos]))
            {
                // The cursor is put back after reading the word, and it moves past the token only
                // once the lookup below succeeds.
                var start = _pos;
                token = ReadWord();
                _pos = start;
            }
            else
            {
                // Longest symbol first, so ">=" is never read as ">" followed by "=".
                var length = _pos + 1 < text.Length && text[_pos + 1] == '=' ? 2 : 1;
                token = text.Substring(_pos, length);
                if (!ComparisonTokens.ContainsKey(token))
                {
                    token = text.Substring(_pos, 1);
                }
            }

            if (!ComparisonTokens.TryGetValue(token, out op))
            {
                return false;
            }

            _pos += token.Length;
            return true;
        }

        private bool TryChar(char c)
        {
            if (_pos < text.Length && text[_pos] == c)
            {
                _pos++;
                return true;
            }

            return false;
        }

        private void Expect(char c)
        {
            SkipWhitespace();
            if (!TryChar(c))
            {
                throw Error($"Expected '{c}'");
            }
        }
    }
}
