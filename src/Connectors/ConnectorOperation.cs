using System.Linq;
using System.Text.Json.Serialization;
using Verdict.RuleEngine.Abstractions;

namespace Verdict.RuleEngine.Connectors;

/// <summary>Declared connector input — the build target validates call-site arguments against this.</summary>
public sealed record ConnectorParameter(string Name, FieldType Type, bool Required = true);

/// <summary>Declared connector output — the value node downstream of the call edge.</summary>
public sealed record ConnectorOutput(string Name, FieldType Type, bool Nullable = true);

/// <summary>
/// One callable operation on a connector. The persisted form of a CLR
/// <c>IConnectorOperation</c> — platform transport metadata (DB cache layer)
/// rides along here for the DB runtime.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind", UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization)]
[JsonDerivedType(typeof(DbOperation), "db")]
[JsonDerivedType(typeof(ApiOperation), "api")]
public abstract record ConnectorOperation
{
    /// <summary>Serializer-only parameterless ctor — every collection defaults to the shared empty array.</summary>
    protected ConnectorOperation()
    {
        // Deserialized payloads that omit these arrays get empty lists instead of null, so callers
        // can enumerate them without null checks.
        Parameters = [];
        Outputs = [];
    }

    public required string Name { get; init; }
    public IReadOnlyList<ConnectorParameter> Parameters { get; init; }
    public IReadOnlyList<ConnectorOutput> Outputs { get; init; }
    public int? TimeoutMs { get; init; } // null → placement default

    [JsonIgnore]
    public abstract ConnectorKind OperationKind { get; }

    /// <summary>Outputs as exposed downstream (DB appends the synthetic rowFound flag).</summary>
    [JsonIgnore]
    public abstract IEnumerable<ConnectorOutput> EffectiveOutputs { get; }

    /// <summary>
    /// Names are matched ordinally and case-sensitively. The first match wins, and null means the
    /// operation declares no such parameter.
    /// </summary>
    public ConnectorParameter? FindParameter(string name) =>
        Parameters.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.Ordinal));
}

/// <summary>SQL-backed operation.</summary>
public sealed record DbOperation : ConnectorOperation
{
    /// <summary>
    /// This is the name of the synthetic output that EffectiveOutputs adds to every DB operation.
    /// </summary>
    public const string RowFoundOutput = "rowFound";

    public required string CommandText { get; init; }
    public int? CacheTtlSec { get; init; } // null → placement default; 0 disables

    [JsonIgnore]
    public override ConnectorKind OperationKind => ConnectorKind.Db;

    /// <summary>
    /// Declared outputs keep their order, and rowFound always comes last as a non-nullable bool.
    /// </summary>
    [JsonIgnore]
    public override IEnumerable<ConnectorOutput> EffectiveOutputs =>
        Outputs.Concat([new ConnectorOutput(RowFoundOutput, FieldType.Bool, Nullable: false)]);
}
