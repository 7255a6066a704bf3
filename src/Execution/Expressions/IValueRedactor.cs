/*
 * Redacts a rule value, either by input field path or by connector reference and parameter name,
 * and returns the value to use in its place.
 */
using System.Text.Json.Nodes;

namespace Verdict.RuleEngine.Execution.Expressions;

public interface IValueRedactor
{
    RuleValue RedactField(string path, RuleValue value);
    RuleValue RedactConnectorParameter(string connectorRef, string parameter, RuleValue value);
}
