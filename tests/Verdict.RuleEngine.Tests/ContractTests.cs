/*
 * Checks ContractSchema creation, JSON round trips, parse errors, glob matching and coverage, and
 * the input checks InputContractValidator runs against a schema. Two shared schemas are built
 * once. Paths mixes nested and look-alike paths to probe glob boundaries. Limits mixes required,
 * optional, enum, length and array-indexed fields so each kind of finding can be produced.
 */
using System.Text.Json;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Validation;

namespace Verdict.RuleEngine.Tests;

public sealed class ContractTests
{
    /// <summary>
    /// Prefix of a contract document that each invalid-contract case completes with its own fields
    /// array.
    /// </summary>
    private const string Fields = """{"id":"c","version":1,"fields":""";

    /// <summary>
    /// ab sits beside a.b so the tests can show that prefix globs stop at the dot.
    /// </summary>
    private static readonly ContractSchema Paths = ContractSchema.Create("p", 1,
        [new("a", FieldType.String), new("a.b", FieldType.String), new("a.b.c", FieldType.String), new("ab", FieldType.String)]);

    /// <summary>
    /// items.0.sku addresses the sku of the first array element; n restricts a number to 1.5, which
    /// an input of 1.50 still satisfies.
    /// </summary>
    private static readonly ContractSchema Limits = ContractSchema.Create("v", 2,
    [
        new("amount", FieldType.Number),
        new("country", FieldType.String, Enum: ["US", "DE"], MaxLength: 2),
        new("customer.email", FieldType.String, Required: false),
        new("d", FieldType.Date, Required: false),
        new("n", FieldType.Number, Required: false, Enum: ["1.5"]),
        new("items.0.sku", FieldType.String, Required: false),
    ]);

    [Fact]
    public void ToJson_FromJson_RoundTripsToAnEqualContract()
    {
        // Fields are given out of order and without referenceId; the expected JSON lists them by
        // path with referenceId appended as an optional string of at most 50 characters.
        var contract = ContractSchema.Create("c", 2,
            [new("b", FieldType.Number), new("a", FieldType.String, false, ["x", "y"], 5)]);

        var json = contract.ToJson();
        var back = ContractSchema.FromJson(json);

        Assert.Equal("""{"id":"c","version":2,"fields":[{"path":"a","type":"string","required":false,"allowedValues":["x","y"],"maxLength":5},{"path":"b","type":"number","required":true},{"path":"referenceId","type":"string","required":false,"maxLength":50}]}""", json);
        Assert.Equal(contract, back);
        Assert.Equal(json, back.ToJson());
    }

    [Fact]
    public void Create_AddsTheInheritedReferenceIdOnlyWhenMissing()
    {
        var added = ContractSchema.Create("c", 1, [new("a", FieldType.Bool)]);
        // Declaring referenceId with exactly the inherited definition yields a contract equal to
        // one where it was added automatically.
        var declared = ContractSchema.Create("c", 1,
            [new("a", FieldType.Bool), new("referenceId", FieldType.String, Required: false, MaxLength: 50)]);

        Assert.Equal(["a", "referenceId"], added.Fields.Keys.Order(StringComparer.Ordinal));
        Assert.Equal(ContractSchema.ReferenceIdField, added.Fields["referenceId"]);
        Assert.Equal(added, declared);
    }

    /// <summary>
    /// Rows cover a duplicate path, a zero maxLength, maxLength on a number, and referenceId
    /// redeclared with another length or as required, each wrapping an ArgumentException; an
    /// unknown type and truncated text wrap a JsonException; the literal null fails with no inner
    /// exception.
    /// </summary>
    [Theory]
    [InlineData(Fields + """[{"path":"a","type":"string"},{"path":"a","type":"number"}]}""", typeof(ArgumentException))]
    [InlineData(Fields + """[{"path":"a","type":"string","maxLength":0}]}""", typeof(ArgumentException))]
    [InlineData(Fields + """[{"path":"a","type":"number","maxLength":5}]}""", typeof(ArgumentException))]
    [InlineData(Fields + """[{"path":"referenceId","type":"string","required":false,"maxLength":20}]}""", typeof(ArgumentException))]
    [InlineData(Fields + """[{"path":"referenceId","type":"string","maxLength":50}]}""", typeof(ArgumentException))]
    [InlineData(Fields + """[{"path":"a","type":"text"}]}""", typeof(JsonException))]
    [InlineData("""{"id":"c","version":""", typeof(JsonException))]
    [InlineData("null", null)]
    public void FromJson_InvalidContract_ThrowsDslParseException(string json, Type? cause)
    {
        var ex = Assert.Throws<DslParseException>(() => ContractSchema.FromJson(json));

        // IsAssignableFrom accepts an inner exception that derives from the expected type.
        if (cause is null) Assert.Null(ex.InnerException);
        else Assert.IsAssignableFrom(cause, ex.InnerException);
    }

    /// <summary>
    /// The star matches every field, including the added referenceId; a.* matches only paths that
    /// continue after a and a dot, so neither a nor ab; matching is case-sensitive, and an unknown
    /// exact path matches nothing.
    /// </summary>
    [Theory]
    [InlineData("*", "a,a.b,a.b.c,ab,referenceId")]
    [InlineData("a.b", "a.b")]
    [InlineData("a.*", "a.b,a.b.c")]
    [InlineData("A.*", "")]
    [InlineData("zz", "")]
    public void Match_ResolvesStarExactPathAndPrefixGlob(string glob, string paths) =>
        Assert.Equal(paths, string.Join(",", Paths.Match(glob).Select(f => f.Path).Order(StringComparer.Ordinal)));

    /// <summary>
    /// A path counts as covered if any entry of the split list matches it; an empty list covers
    /// nothing.
    /// </summary>
    [Theory]
    [InlineData("a.b", "*", true)]
    [InlineData("a.b", "x,a.b", true)]
    [InlineData("a.b.c", "a.*", true)]
    [InlineData("a", "a.*", false)]
    [InlineData("ab", "a.*", false)]
    [InlineData("A.b", "a.b", false)]
    [InlineData("a.b", "", false)]
    public void IsCovered_FollowsTheSameRulesAsMatch(string path, string inputs, bool covered) =>
        Assert.Equal(covered, ContractSchema.IsCovered(path, inputs.Split(',', StringSplitOptions.RemoveEmptyEntries)));

    /// <summary>
    /// The first two rows are clean: 1.50 equals the allowed 1.5, and null or empty containers for
    /// optional fields raise nothing. A null required value counts as missing, and findings come
    /// out in path order, such as amount before items.0.sku. When a parent on the path has the
    /// wrong shape, such as customer as an array or items as a string, the finding is Input.Path on
    /// the full field path.
    /// </summary>
    [Theory]
    [InlineData("""{"amount":1,"country":"US","customer":{"email":"e"},"d":"2026-02-28","n":1.50,"items":[{"sku":"s"}],"referenceId":"r"}""", "")]
    [InlineData("""{"amount":1,"country":"US","customer":null,"items":[]}""", "")]
    [InlineData("""{"country":"US"}""", "Input.Required:amount")]
    [InlineData("""{"amount":null,"country":"US"}""", "Input.Required:amount")]
    [InlineData("""{"amount":"1","country":"US","items":[{"sku":1}]}""", "Input.Type:amount|Input.Type:items.0.sku")]
    [InlineData("""{"amount":1,"country":"US","d":"2026-02-30"}""", "Input.Type:d")]
    [InlineData("""{"amount":1,"country":"USA"}""", "Input.MaxLength:country")]
    [InlineData("""{"amount":1,"country":"FR","n":2}""", "Input.AllowedValue:country|Input.AllowedValue:n")]
    [InlineData("""{"amount":1,"country":"US","customer":["e"],"items":"s"}""", "Input.Path:customer.email|Input.Path:items.0.sku")]
    public void Validate_ReportsOneFindingPerBrokenFieldInPathOrder(string input, string expected)
    {
        var findings = InputContractValidator.Validate(Limits, Fixtures.Input(input));

        Assert.Equal(expected, string.Join("|", findings.Select(f => $"{f.Code}:{f.Path}")));
    }

    [Fact]
    public void EnsureValid_InvalidInput_ThrowsWithContractRefAndFindings()
    {
        // Fixtures.Contract is reported as c@v1, and the message joins each finding as its path
        // and text, separated by semicolons.
        var ex = Assert.Throws<InputValidationException>(() =>
            InputContractValidator.EnsureValid(Fixtures.Contract, Fixtures.Input("""{"amount":true,"country":"FR"}""")));

        Assert.Equal("c@v1", ex.ContractRef);
        Assert.Equal(
            [new("Input.Type", "amount", "Expected number; do not send a different JSON type."),
             new InputValidationFinding("Input.AllowedValue", "country", "Choose a value from this field's contract allowedValues.")],
            ex.Findings);
        Assert.Equal("Input does not satisfy contract c@v1: amount: Expected number; do not send a different JSON type.; "
            + "country: Choose a value from this field's contract allowedValues.", ex.Message);
    }
}
