// Reads a contract, a ruleset and an input (the samples beside this file when no paths are given),
// publishes the ruleset in the in-memory stub stores, validates it and runs it once.
using System.Text.Json;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Execution;
using Verdict.RuleEngine.Stubs;
using Verdict.RuleEngine.Validation;
using Verdict.RuleEngine.Versioning;

// Sample files are looked up under the application's base directory, not the current working
// directory.
var samples = Path.Combine(AppContext.BaseDirectory, "samples");
// Positional arguments replace samples one at a time: with a single argument only the contract
// comes from it, and the ruleset and input still come from the samples folder.
string Read(int index, string sample) => File.ReadAllText(args.Length > index ? args[index] : Path.Combine(samples, sample));

var contract = ContractSchema.FromJson(Read(0, "contract.json"));
var document = DslJson.Deserialize(Read(1, "ruleset.json"));
// The input must parse to a JSON object; AsObject throws for a top-level array or scalar.
var input = JsonNode.Parse(Read(2, "input.json"))!.AsObject();

var contracts = new InMemoryContractSchemaStore();
await contracts.SaveAsync(contract, CancellationToken.None);
var now = DateTimeOffset.UtcNow;
// One timestamp serves creation, update and publication, so all three are identical; the hash is
// computed from the same document that is stored.
var rulesets = new InMemoryRulesetStore().Add(new RulesetVersionRecord
{
    RulesetId = document.RulesetId,
    Version = 1,
    State = RulesetState.Published,
    Document = document,
    DocumentHash = DocumentHasher.ComputeHash(document),
    ContractId = contract.Id,
    ContractVersion = contract.Version,
    Author = "example",
    CreatedAt = now,
    UpdatedAt = now,
    PublishedAt = now,
});

var options = new RuleEngineOptions();
IRuleEngine engine = new DefaultRuleEngine(rulesets, contracts, new InMemoryConnectorDefinitionStore(),
    new RulesetExecutor(connectors: new InMemoryConnectorRegistry(), options: options),
    new RulesetValidator(options: options), options);

// Execution below runs whether or not this report is valid.
var report = engine.Validate(document, contract);
Console.WriteLine($"Validation ({(report.IsValid ? "valid" : "invalid")}):");
Console.WriteLine(report);
Console.WriteLine();

try
{
    var result = await engine.ExecuteAsync(new RulesetExecutionRequest
    {
        RulesetId = document.RulesetId,
        Version = VersionSelector.Latest,
        Input = input,
        Mode = ExecutionMode.Production,
    });
    Console.WriteLine("Result:");
    // DslJson.Options is read-only, so a copy is made to turn on indentation.
    Console.WriteLine(DefaultRuleEngine.ToJson(result).ToJsonString(new JsonSerializerOptions(DslJson.Options) { WriteIndented = true }));
}
catch (InputValidationException ex)
{
    Console.WriteLine($"Input does not satisfy {ex.ContractRef}:");
    foreach (var finding in ex.Findings)
        Console.WriteLine($"  {finding.Code} {finding.Path}: {finding.Message}");
    // Exit code 1 marks input rejected by the contract; other exceptions are not caught here.
    return 1;
}

return 0;
