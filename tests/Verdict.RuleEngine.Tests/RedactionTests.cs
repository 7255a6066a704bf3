/*
 * Tests ProfileRedactor built from RedactionProfile rules: field paths with trailing wildcards,
 * connector parameter rules written as "connector:name:param", the Mask, Hash and Omit strategies,
 * null pass-through, the identity redactor for a null or empty profile, and Merge. The rules are
 * checked in profile order and the last match wins, so a later rule overrides an earlier one for
 * the same path.
 */
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Execution;
using Verdict.RuleEngine.Execution.Expressions;

namespace Verdict.RuleEngine.Tests;

public sealed class RedactionTests
{
    /// <summary>
    /// For customer.id, "customer.*" masks but the later exact rule hashes. For geo.country, Omit
    /// comes first and the later "geo.*" turns it into Mask. Connector rules apply only through
    /// RedactConnectorParameter.
    /// </summary>
    private static readonly IValueRedactor Redactor = ProfileRedactor.Create(new RedactionProfile(
    [
        new RedactionRule("customer.*", RedactionStrategy.Mask),
        new RedactionRule("customer.id", RedactionStrategy.Hash),
        new RedactionRule("card", RedactionStrategy.Omit),
        new RedactionRule("geo.country", RedactionStrategy.Omit),
        new RedactionRule("geo.*", RedactionStrategy.Mask),
        new RedactionRule("connector:crm:token", RedactionStrategy.Mask),
        new RedactionRule("connector:db", RedactionStrategy.Omit),
        new RedactionRule("connector:*:secret", RedactionStrategy.Hash),
    ]));

    /// <summary>
    /// The hash rows expect ValueHash as the Hash-strategy result for this value.
    /// </summary>
    private static readonly RuleValue Value = RuleValue.FromJson(JsonNode.Parse("""{"b":1.50,"a":"x"}"""));

    private const string ValueHash = "sha256:099f4bcf556f24a56bad74cab2ccce1a7c040735ddb42f2a0df2043a865b5271";

    [Fact]
    public void RedactField_ProfileFromHost_MasksMatchingFieldAndKeepsOthers()
    {
        var redactor = ProfileRedactor.Create(new RedactionProfile([new RedactionRule("customer.email", RedactionStrategy.Mask)]));
        var country = RuleValue.FromString("DE");

        Assert.Equal("***", Assert.IsType<StringValue>(redactor.RedactField("customer.email", RuleValue.FromString("a@x.com"))).Value);
        // An unmatched path returns the very same instance, not a copy.
        Assert.Same(country, redactor.RedactField("country", country));
    }

    /// <summary>
    /// "customer" alone does not match "customer.*", and "customers.email" does not match it
    /// either. "crm.token" is a field path, so the connector rule for crm does not touch it.
    /// </summary>
    [Theory]
    [InlineData("customer.email", "\"***\"")]
    [InlineData("customer.address.zip", "\"***\"")]
    [InlineData("customer.id", "\"" + ValueHash + "\"")]
    [InlineData("card", "\"⟨omitted⟩\"")]
    [InlineData("geo.country", "\"***\"")]
    [InlineData("customer", null)]
    [InlineData("customers.email", null)]
    [InlineData("crm.token", null)]
    public void RedactField_RulesInProfileOrder_LastMatchWins(string path, string? expected)
    {
        var redacted = Redactor.RedactField(path, Value);

        if (expected is null)
        {
            Assert.Same(Value, redacted);
        }
        else
        {
            Assert.Equal(expected, redacted.ToDisplayString());
        }
    }

    /// <summary>
    /// "connector:db" has no parameter part and omits every parameter of db. "*" stands for any
    /// connector name. The "CRM" row shows that connector names are matched case-sensitively.
    /// </summary>
    [Theory]
    [InlineData("crm", "token", "\"***\"")]
    [InlineData("crm", "user", null)]
    [InlineData("db", "anything", "\"⟨omitted⟩\"")]
    [InlineData("mail", "secret", "\"" + ValueHash + "\"")]
    [InlineData("CRM", "token", null)]
    public void RedactConnectorParameter_RefParamAndWildcardRules_Apply(string connector, string parameter, string? expected)
    {
        var redacted = Redactor.RedactConnectorParameter(connector, parameter, Value);

        if (expected is null)
        {
            Assert.Same(Value, redacted);
        }
        else
        {
            Assert.Equal(expected, redacted.ToDisplayString());
        }
    }

    [Fact]
    public void Redact_NullValue_PassesThroughEveryStrategy()
    {
        // Null comes back unchanged even under Hash and Omit.
        Assert.Same(RuleValue.Null, Redactor.RedactField("customer.id", RuleValue.Null));
        Assert.Same(RuleValue.Null, Redactor.RedactField("card", RuleValue.Null));
        Assert.Same(RuleValue.Null, Redactor.RedactConnectorParameter("crm", "token", RuleValue.Null));
    }

    [Fact]
    public void Create_NullOrEmptyProfile_ReturnsIdentityRedactor()
    {
        Assert.Same(NullValueRedactor.Instance, ProfileRedactor.Create(null));
        Assert.Same(NullValueRedactor.Instance, ProfileRedactor.Create(RedactionProfile.Empty));
    }

    [Fact]
    public void Merge_AppendsOtherRulesSoTheyWinAndNullReturnsSameInstance()
    {
        var first = new RedactionProfile([new RedactionRule("*", RedactionStrategy.Mask), new RedactionRule("card", RedactionStrategy.Hash)]);
        var second = new RedactionProfile([new RedactionRule("card", RedactionStrategy.Omit)]);

        // Merge appends the other profile's rules after its own, so for "card" the Omit rule comes
        // after Hash and wins.
        var merged = first.Merge(second);

        Assert.Equal(["*", "card", "card"], merged.Rules.Select(static rule => rule.Path));
        Assert.Equal("\"⟨omitted⟩\"", ProfileRedactor.Create(merged).RedactField("card", Value).ToDisplayString());
        // Paths not named by a later rule still fall back to the leading "*" Mask rule.
        Assert.Equal("\"***\"", ProfileRedactor.Create(merged).RedactField("any.path", Value).ToDisplayString());
        // Merging with null returns the same profile instance.
        Assert.Same(first, first.Merge(null!));
    }
}
