using System.Text.Json.Nodes;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Versioning;

namespace Verdict.RuleEngine.Tests;

/// <summary>Small builders shared by the tests: documents from node JSON, contracts, records and inputs.</summary>
internal static class Fixtures
{
    /// <summary>The contract most tests run against: c@v1 with amount, country and an optional email.</summary>
    public static ContractSchema Contract { get; } = ContractSchema.Create("c", 1,
    [
        new ContractField("amount", FieldType.Number),
        new ContractField("country", FieldType.String, Enum: ["US", "DE"]),
        new ContractField("customer.email", FieldType.String, Required: false),
    ]);

    /// <summary>A document around the given node objects (JSON text without the surrounding brackets).</summary>
    public static RulesetDocument Doc(string nodes, string strategy = "firstMatch", string id = "r", string contract = "c@v1")
        => DslJson.Deserialize($$"""
            {"rulesetId":"{{id}}","name":"{{id}}","contractVersion":"{{contract}}","strategy":"{{strategy}}","nodes":[{{nodes}}]}
            """);

    public static JsonObject Input(string json) => JsonNode.Parse(json)!.AsObject();

    public static RulesetVersionRecord Record(RulesetDocument doc, int version = 1, RulesetState state = RulesetState.Published)
    {
        var at = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var contract = ContractRef.Parse(doc.ContractVersion);
        return new RulesetVersionRecord
        {
            RulesetId = doc.RulesetId,
            Version = version,
            State = state,
            Document = doc,
            DocumentHash = DocumentHasher.ComputeHash(doc),
            ContractId = contract.Id,
            ContractVersion = contract.Version,
            Author = "tests",
            CreatedAt = at,
            UpdatedAt = at,
        };
    }
}
