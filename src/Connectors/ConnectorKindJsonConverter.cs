/*
 * Maps each ConnectorKind value to its lowercase DSL token, handing a fixed two-entry table to the
 * shared enum converter base.
 */
using System.Collections.Generic;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Connectors;

/// <summary>Serializes <see cref="ConnectorKind"/> with the documented lowercase DSL tokens.</summary>
public sealed class ConnectorKindJsonConverter : DslEnumJsonConverter<ConnectorKind>
{
    public ConnectorKindJsonConverter()
        : base(new Dictionary<ConnectorKind, string>
        {
            [ConnectorKind.Db] = "db",
            [ConnectorKind.Api] = "api",
        })
    {
    }
}
