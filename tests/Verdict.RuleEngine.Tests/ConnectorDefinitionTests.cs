/*
 * Checks how a connector definition reads from and writes to JSON through DslJson.Options. One
 * sample definition, holding a db operation and an api operation, is parsed, written back and
 * compared in canonical form. The tests also look up operations by name and check that unknown or
 * wrongly cased enum tokens are rejected. Every test goes through Read, so all of them use the
 * same serializer options.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Tests;

public sealed class ConnectorDefinitionTests
{
    /// <summary>
    /// The sample holds one db and one api operation whose fields cover auth, headers, retry,
    /// circuit breaker, response map and error map, so a round trip touches every optional part;
    /// the theory below edits tokens inside this text, so each token it replaces must occur here
    /// verbatim.
    /// </summary>
    private const string Json = """
        {"id":"crm","kind":"api","operations":[
         {"kind":"db","name":"lookup","parameters":[{"name":"id","type":"string","required":true}],
          "outputs":[{"name":"score","type":"number","nullable":true}],"timeoutMs":200,
          "commandText":"select score from c where id = @id","cacheTtlSec":0},
         {"kind":"api","name":"check","parameters":[],"outputs":[{"name":"status","type":"string","nullable":false}],
          "method":"POST","pathTemplate":"/check/{id}","bodyTemplate":"{\"id\":\"{id}\"}",
          "auth":{"type":"oauth2ClientCredentials","clientId":"cid","clientSecret":"CRM_SECRET","tokenUrl":"https://auth.test/token","scope":"read"},
          "headers":{"X-Tenant":"t1"},"retryPolicy":{"count":2,"backoffMs":100},"circuitBreaker":{"failures":5,"windowSec":60,"openSec":30},
          "responseMap":[{"output":"status","path":"$.status"}],
          "errorMap":[{"then":"HitFalse","whenStatus":404},{"then":"Flag","whenPath":"$.error"}]}]}
        """;

    /// <summary>
    /// The null-forgiving operator assumes the text is a JSON object, and every caller here passes
    /// one.
    /// </summary>
    private static ConnectorDefinition Read(string json) =>
        JsonSerializer.Deserialize<ConnectorDefinition>(json, DslJson.Options)!;

    [Fact]
    public void Definition_WrittenReadAndWrittenAgain_KeepsTheSameJson()
    {
        var written = JsonSerializer.Serialize(Read(Json), DslJson.Options);

        // Comparing canonical forms ignores key order and number spelling, so the first write only
        // has to keep the content; the next assertion requires that, once text has passed through
        // the serializer, writing it again is stable character for character.
        Assert.Equal(CanonicalJson.Serialize(JsonNode.Parse(Json)), CanonicalJson.Serialize(JsonNode.Parse(written)));
        Assert.Equal(written, JsonSerializer.Serialize(Read(written), DslJson.Options));
    }

    [Fact]
    public void FindOperation_MatchesOrdinallyFirstWins_AndDbAddsRowFoundLast()
    {
        var definition = Read(Json);
        var db = Assert.IsType<DbOperation>(definition.FindOperation("lookup"));
        var api = Assert.IsType<ApiOperation>(definition.FindOperation("check"));
        // Appending a copy of the db operation with the same name but different command text
        // creates a duplicate name, so the lookup must return the earlier entry.
        var twice = definition with { Operations = [.. definition.Operations, db with { CommandText = "other" }] };

        // Lookup is case-sensitive: "Lookup" finds nothing although "lookup" exists.
        Assert.Null(definition.FindOperation("Lookup"));
        Assert.Same(db, twice.FindOperation("lookup"));
        // The db operation's effective outputs are its declared score output followed by a
        // non-nullable rowFound bool; the api operation gets no extra output.
        Assert.Equal([new("score", FieldType.Number), new ConnectorOutput("rowFound", FieldType.Bool, Nullable: false)],
            db.EffectiveOutputs);
        Assert.Equal(api.Outputs, api.EffectiveOutputs);
    }

    [Theory]
    [InlineData("\"type\":\"oauth2ClientCredentials\"", "\"type\":\"bearer\"")]
    [InlineData("\"kind\":\"api\",\"operations\"", "\"kind\":\"ftp\",\"operations\"")]
    [InlineData("{\"kind\":\"db\"", "{\"kind\":\"ftp\"")]
    [InlineData("\"then\":\"HitFalse\"", "\"then\":\"hitFalse\"")]
    public void Read_UnknownToken_Fails(string token, string replacement)
    {
        // Confirms the token occurs in the sample, so Replace really swaps in the unknown value;
        // the last row shows enum names are case-sensitive, since hitFalse is rejected.
        Assert.Contains(token, Json);
        Assert.Throws<JsonException>(() => Read(Json.Replace(token, replacement)));
    }
}
