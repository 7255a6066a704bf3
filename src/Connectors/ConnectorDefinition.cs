using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Connectors;

/// <summary>
/// JSON spelling of these values is set by the named converter.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(ErrorActionJsonConverter))]
public enum ErrorAction { Error, HitFalse, Flag }

[System.Text.Json.Serialization.JsonConverter(typeof(ApiAuthTypeJsonConverter))]
public enum ApiAuthType { None, ApiKeyHeader, BearerStatic, Basic, OAuth2ClientCredentials }
