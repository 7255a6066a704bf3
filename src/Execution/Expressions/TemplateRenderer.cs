using System.Text;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Execution.Expressions;

/// <summary>A rendered reasonText plus the placeholders that could not be filled.</summary>
public sealed record TemplateRenderResult(string Text, IReadOnlyList<string> Warnings);

/// <summary>
/// Fills reasonText placeholders from the scope. A bad placeholder never fails the run: it stays in the text
/// as written and becomes a warning, because the validator only warns about it too.
/// </summary>
public sealed class TemplateRenderer
{
    private readonly ExpressionEvaluator _evaluator;

    public TemplateRenderer(ExpressionEvaluator evaluator)
    {
        ArgumentNullException.ThrowIfNull(evaluator);
        _evaluator = evaluator;
    }

    /// <summary>
    /// Placeholders are found the way the validator finds them: "{{" is a literal "{", and an unclosed "{" makes
    /// the rest of the text one placeholder.
    /// </summary>
    public TemplateRenderResult Render(string? template, EvaluationScope scope, IValueRedactor redactor)
    {
        if (string.IsNullOrEmpty(template))
        {
            return new TemplateRenderResult(string.Empty, []);
        }

        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(redactor);

        var text = new StringBuilder(template.Length);
        var warnings = new List<string>();
        for (var i = 0; i < template.Length; i++)
        {
            var c = template[i];
            if (c != '{')
            {
                text.Append(c);
                continue;
            }

            if (i + 1 < template.Length && template[i + 1] == '{')
            {
                text.Append('{');
                i++;
                continue;
            }

            var close = template.IndexOf('}', i + 1);
            var end = close < 0 ? template.Length : close + 1;
            var placeholder = close < 0 ? template[(i + 1)..] : template[(i + 1)..close];
            if (TryRender(placeholder, scope, redactor, out var rendered, out var warning))
            {
                text.Append(rendered);
            }
            else
            {
                text.Append(template, i, end - i);
                warnings.Add(warning);
            }

            i = end - 1;
        }

        return new TemplateRenderResult(text.ToString(), warnings);
    }

    private bool TryRender(string placeholder, EvaluationScope scope, IValueRedactor redactor, out string rendered, out string warning)
    {
        rendered = string.Empty;
        warning = string.Empty;
        Expression expression;
        try
        {
            expression = TemplateExpressionParser.Parse(placeholder);
        }
        catch (FormatException exception)
        {
            warning = $"reasonText placeholder '{{{placeholder}}}' cannot be parsed: {exception.Message}";
            return false;
        }

        RuleValue value;
        try
        {
            value = _evaluator.Evaluate(expression, scope);
        }
        catch (EvaluationException exception)
        {
            warning = $"reasonText placeholder '{{{placeholder}}}' cannot be evaluated: {exception.Message}";
            return false;
        }

        // A bare field is what a redaction rule names, so only it goes through the redactor.
        if (expression is FieldOperand field)
        {
            value = redactor.RedactField(field.Path, value);
        }

        // Text reads naturally without JSON quotes; everything else uses its display form.
        rendered = value is StringValue text ? text.Value : value.ToDisplayString();
        return true;
    }
}
