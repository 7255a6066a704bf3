/*
 * Names the two connector families; a custom converter sets their JSON spelling.
 */
using System.Text.Json.Serialization;

namespace Verdict.RuleEngine.Connectors;

[JsonConverter(typeof(ConnectorKindJsonConverter))]
public enum ConnectorKind { Db, Api }
