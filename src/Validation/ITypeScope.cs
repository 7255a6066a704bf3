/*
 * Maps a path to a type resolution for the validator.
 */
namespace Verdict.RuleEngine.Validation;

public interface ITypeScope
{
    TypeResolution Resolve(string path);
}
