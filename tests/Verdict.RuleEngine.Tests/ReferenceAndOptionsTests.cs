/*
 * Checks that the three reference types parse and print "{id}@v{version}" alike and reject the
 * same malformed text. It also checks that version selectors print as a pinned version or
 * "latest-published", and that RuleEngineOptions.Validate names the offending property as
 * ParamName for each out-of-range limit.
 */
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Tests;

public sealed class ReferenceAndOptionsTests
{
    [Theory]
    [InlineData("payments@v12", "payments", 12)]
    [InlineData("a@vb@v3", "a@vb", 3)]
    public void Parse_ValidReference_ReadsIdAndVersionAndFormatsBack(string text, string id, int version)
    {
        Assert.Equal(new RulesetRef(id, version), RulesetRef.Parse(text));
        Assert.Equal(new ContractRef(id, version), ContractRef.Parse(text));
        Assert.Equal(new ConnectorRef(id, version), ConnectorRef.Parse(text));
        Assert.Equal(text, RulesetRef.Parse(text).ToString());
        Assert.Equal(text, ContractRef.Parse(text).ToString());
        Assert.Equal(text, ConnectorRef.Parse(text).ToString());
    }

    [Theory]
    [InlineData("p@v0")]
    [InlineData("p@v+2")]
    [InlineData("p@v 2")]
    [InlineData("@v1")]
    [InlineData("p@v")]
    [InlineData("p")]
    [InlineData("p@v1@vx")]
    [InlineData(" ")]
    [InlineData(null)]
    public void TryParse_InvalidReference_FailsWithDefaultAndParseThrows(string? text)
    {
        Assert.False(RulesetRef.TryParse(text!, out var ruleset));
        Assert.Equal(default, ruleset);
        Assert.False(ContractRef.TryParse(text!, out var contract));
        Assert.Equal(default, contract);
        Assert.False(ConnectorRef.TryParse(text!, out var connector));
        Assert.Equal(default, connector);
        // Only the ruleset message is pinned exactly. Its braces are doubled, so the expected text
        // contains a literal "{id}" and "{version}".
        Assert.Equal($"'{text}' is not a valid ruleset reference (expected '{{id}}@v{{version}}').",
            Assert.Throws<FormatException>(() => RulesetRef.Parse(text!)).Message);
        Assert.Throws<FormatException>(() => ContractRef.Parse(text!));
        Assert.Throws<FormatException>(() => ConnectorRef.Parse(text!));
    }

    [Fact]
    public void VersionSelector_ToString_PrintsPinnedVersionAndLatest()
    {
        Assert.Equal("v3", VersionSelector.Pin(3).ToString());
        Assert.Equal("latest-published", VersionSelector.Latest.ToString());
        Assert.Equal(VersionSelector.Latest, new VersionSelector.LatestPublished());
    }

    /// <summary>
    /// The first row is the smallest accepted set: depth 0, a budget of 1 and both timeouts at 1
    /// ms, so a maximum equal to the default passes. The last row's 4999 ms maximum below a 5000 ms
    /// default fails.
    /// </summary>
    [Theory]
    [InlineData(0, 1, 1, 1, null)]
    [InlineData(-1, 500, 5000, 30000, "MaxSubRulesetDepth")]
    [InlineData(3, 0, 5000, 30000, "NodeBudget")]
    [InlineData(3, 500, 0, 30000, "DefaultConnectorTimeout")]
    [InlineData(3, 500, -1, 30000, "DefaultConnectorTimeout")]
    [InlineData(3, 500, 5000, 4999, "MaxConnectorTimeout")]
    public void Validate_ChecksEachLimit(int depth, int budget, int defaultMs, int maxMs, string? badParam)
    {
        var options = new RuleEngineOptions
        {
            MaxSubRulesetDepth = depth,
            NodeBudget = budget,
            DefaultConnectorTimeout = TimeSpan.FromMilliseconds(defaultMs),
            MaxConnectorTimeout = TimeSpan.FromMilliseconds(maxMs),
        };

        // A null badParam means Validate must return without throwing.
        if (badParam is null) options.Validate();
        else Assert.Equal(badParam, Assert.Throws<ArgumentOutOfRangeException>(options.Validate).ParamName);
    }

    [Fact]
    public void Validate_NullRedactionProfile_Throws()
    {
        var options = new RuleEngineOptions { DefaultRedaction = null! };

        Assert.Equal("DefaultRedaction", Assert.Throws<ArgumentNullException>(options.Validate).ParamName);
    }
}
