namespace Verdict.RuleEngine.Execution.Expressions;

/// <summary>
/// Default stub: returns runtime values untouched.
/// </summary>
public sealed class NullValueRedactor : IValueRedactor
{
    /// <summary>Process-wide singleton (prefer DI in production code).</summary>
    public static readonly NullValueRedactor Instance = new();

    /// <inheritdoc />
    public RuleValue RedactField(string path, RuleValue value) => value;

    /// <inheritdoc />
    public RuleValue RedactConnectorParameter(string connectorRef, string parameter, RuleValue value) => value;
}
