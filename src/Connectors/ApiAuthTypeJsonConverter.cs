using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Connectors;

/// <summary>
/// <see cref="ApiAuthType"/> converter. Platform-canonical camelCase tags
/// (<c>apiKeyHeader</c>, <c>bearerStatic</c>, <c>oauth2ClientCredentials</c>) — the
/// studio's connector catalog (UI authType codes) is the cross-language contract.
/// </summary>
public sealed class ApiAuthTypeJsonConverter : DslEnumJsonConverter<ApiAuthType>
{
    /// <summary>
    /// Each enum value maps to exactly one JSON tag. Changing a string here stops JSON written with
    /// the old tag from matching.
    /// </summary>
    public ApiAuthTypeJsonConverter() : base(new Dictionary<ApiAuthType, string>
    {
        [ApiAuthType.None] = "none",
        [ApiAuthType.ApiKeyHeader] = "apiKeyHeader",
        [ApiAuthType.BearerStatic] = "bearerStatic",
        [ApiAuthType.Basic] = "basic",
        [ApiAuthType.OAuth2ClientCredentials] = "oauth2ClientCredentials",
    })
    { }
}
