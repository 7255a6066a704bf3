using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Verdict.RuleEngine.Connectors;

/// <summary>Authentication settings; secrets never travel as plain text — <see cref="Secret"/> is the NAME of an environment variable.</summary>
public sealed record ApiAuthConfig
{
    public ApiAuthType Type { get; init; } = ApiAuthType.None;
    public string? HeaderName { get; init; }
    public string? Secret { get; init; }
    public string? ClientId { get; init; }
    public string? ClientSecret { get; init; }
    public string? TokenUrl { get; init; }
    public string? Scope { get; init; }
}

/// <summary>Retry policy.</summary>
public sealed record RetryPolicy(int Count, int BackoffMs);

/// <summary>Circuit breaker policy.</summary>
public sealed record CircuitBreakerPolicy(int Failures, int WindowSec, int OpenSec);

/// <summary>Response mapping: the output name and its JSON field path.</summary>
public sealed record ResponseMapping(string Output, string Path);

/// <summary>
/// Every ErrorAction member needs an entry here with its JSON name. A member added without one is
/// not mapped by this converter.
/// </summary>
public sealed class ErrorActionJsonConverter()
    : Verdict.RuleEngine.Dsl.DslEnumJsonConverter<ErrorAction>(new System.Collections.Generic.Dictionary<ErrorAction, string>
    {
        [ErrorAction.Error] = "Error",
        [ErrorAction.HitFalse] = "HitFalse",
        [ErrorAction.Flag] = "Flag",
    });

/// <summary>Error mapping: when the status code matches <see cref="WhenStatus"/> and the probed <see cref="WhenPath"/> matches, the <see cref="Then"/> result applies.</summary>
public sealed record ErrorMapping(ErrorAction Then, int? WhenStatus = null, string? WhenPath = null);

/// <summary>
/// API operation: HTTP/REST.
/// </summary>
public sealed record ApiOperation : ConnectorOperation
{
    /// <summary>
    /// Method is GET unless an initializer sets it.
    /// </summary>
    public ApiOperation() => Method = "GET";

    public string Method { get; init; }
    /// <summary>
    /// With-expressions copy through this constructor, so any property added to this record must
    /// also be assigned here or copies keep its default. The attribute tells the compiler that the
    /// required PathTemplate is set here.
    /// </summary>
    [SetsRequiredMembers]
    private ApiOperation(ApiOperation original) : base(original) { Method = original.Method; PathTemplate = original.PathTemplate; BodyTemplate = original.BodyTemplate; Auth = original.Auth; Headers = original.Headers; RetryPolicy = original.RetryPolicy; CircuitBreaker = original.CircuitBreaker; ResponseMap = original.ResponseMap; ErrorMap = original.ErrorMap; }
    public required string PathTemplate { get; init; }
    public string? BodyTemplate { get; init; }
    public ApiAuthConfig? Auth { get; init; }
    public IReadOnlyDictionary<string, string>? Headers { get; init; }
    public RetryPolicy? RetryPolicy { get; init; }
    public CircuitBreakerPolicy? CircuitBreaker { get; init; }
    /// <summary>
    /// Both lists default to empty rather than null.
    /// </summary>
    public IReadOnlyList<ResponseMapping> ResponseMap { get; init; } = [];
    public IReadOnlyList<ErrorMapping> ErrorMap { get; init; } = [];

    [JsonIgnore]
    public override ConnectorKind OperationKind => ConnectorKind.Api;
    /// <summary>
    /// The declared Outputs are returned unchanged, and ResponseMap entries add nothing to them.
    /// </summary>
    [JsonIgnore]
    public override IEnumerable<ConnectorOutput> EffectiveOutputs => Outputs;
}
