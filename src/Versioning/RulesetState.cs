/*
 * The lifecycle states shared by rulesets and connector versions: draft, validated, published,
 * deprecated and archived.
 */
using System.Collections.Immutable;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Versioning;

public enum RulesetState { Draft, Validated, Published, Deprecated, Archived }
