using Verdict.RuleEngine.Execution.Expressions;

namespace Verdict.RuleEngine.Validation;

/// <summary>Result of static type resolution: either a <see cref="StaticType"/> or a (code, message) failure.</summary>
public sealed record TypeResolution(bool Found, StaticType Type, string? Code = null, string? Message = null)
{
    public static TypeResolution Ok(StaticType type) => new(true, type);
    /// <summary>
    /// A failure carries Unknown, so reading Type after a failed lookup gives an unknown, nullable
    /// type.
    /// </summary>
    public static TypeResolution Fail(string code, string message) => new(false, StaticType.Unknown, code, message);
}
