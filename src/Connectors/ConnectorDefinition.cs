using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Connectors;

/// <summary>
/// JSON spelling of these values is set by the named converter.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(ErrorActionJsonConverter))]
public enum ErrorAction { Error, HitFalse, Flag }

[System.Text.Json.Serialization.JsonConverter(typeof(ApiAuthTypeJsonConverter))]
public enum ApiAuthType { None, ApiKeyHeader, BearerStatic, Basic, OAuth2ClientCredentials }

/// <summary>A connector's content; versioning and lifecycle live on ConnectorVersionRecord.</summary>
public sealed record ConnectorDefinition
{
    public required string Id { get; init; }
    public required ConnectorKind Kind { get; init; }
    public required IReadOnlyList<ConnectorOperation> Operations { get; init; }

    /// <summary>
    /// Names match ordinally, like node references; the first match wins and null means the
    /// connector has no such operation.
    /// </summary>
    public ConnectorOperation? FindOperation(string name) =>
        Operations.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.Ordinal));
}

/// <summary>
/// A stored connector version. It shares the ruleset lifecycle, so validation can require a
/// published version.
/// </summary>
public sealed record ConnectorVersionRecord
{
    public required string ConnectorId { get; init; }
    public required int Version { get; init; }
    public required Versioning.RulesetState State { get; init; }
    public required ConnectorDefinition Definition { get; init; }
}
