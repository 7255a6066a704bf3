/*
 * Defines the six kinds of value a field can hold, with custom JSON handling.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Execution.Expressions;

namespace Verdict.RuleEngine.Abstractions;

/// <summary>
/// JSON reads and writes this enum through FieldTypeJsonConverter instead of default numbers.
/// </summary>
[JsonConverter(typeof(FieldTypeJsonConverter))]
public enum FieldType { String, Number, Bool, Date, Array, Object }
