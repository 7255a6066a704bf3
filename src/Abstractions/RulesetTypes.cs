/*
 * Engine-wide enums. Each has a string-enum JSON converter, so values are written as member names
 * such as "Sandbox" instead of integers.
 */
using System.Text.Json.Serialization;

namespace Verdict.RuleEngine.Abstractions;

[JsonConverter(typeof(JsonStringEnumConverter<ExecutionMode>))]
public enum ExecutionMode { Production, Sandbox }

[JsonConverter(typeof(JsonStringEnumConverter<RuleOutcome>))]
public enum RuleOutcome { Pass, Fail, Flag }

[JsonConverter(typeof(JsonStringEnumConverter<RedactionStrategy>))]
public enum RedactionStrategy { Mask, Hash, Omit }
