/*
 * Checks how DslJson parses and writes ruleset documents, how CanonicalJson normalizes JSON, and
 * what DocumentHasher hashes. EveryNode holds one node of each type, so a single round trip covers
 * all node types. The hash test shows the hash is SHA-256 over the canonical ASCII text, so key
 * order and number spelling leave it unchanged and a content change moves it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Tests;

public sealed class DslJsonTests
{
    /// <summary>
    /// Header for the malformed-document cases; each case appends one node and closes the array and
    /// object.
    /// </summary>
    private const string Head = """{"rulesetId":"r","name":"r","contractVersion":"c@v1","nodes":[""";

    /// <summary>
    /// Among other shapes, next appears both as a string and as an array, switch cases map to one
    /// or several targets, the routeHint node lists id before type, and the literal é exercises
    /// non-ASCII text.
    /// </summary>
    private const string EveryNode = """
        {"rulesetId":"r","name":"Every node","contractVersion":"c@v1","strategy":"evaluateAll","nodes":[
         {"type":"start","id":"s","inputs":["amount","customer.*"],"next":["c","v"]},
         {"type":"condition","id":"c","expr":{"kind":"operation","op":">","args":[{"kind":"accumulator","name":"risk"},
           {"kind":"function","name":"abs","args":[{"kind":"literal","value":null}]}]},"onTrue":"sw","onFalse":"k"},
         {"type":"switch","id":"sw","field":"country","cases":{"US":"h","DE":["h","o2"]},"default":"o2"},
         {"type":"setVariable","id":"v","name":"limit","expr":{"kind":"literal","value":1.5},"next":"sc"},
         {"type":"score","id":"sc","accumulator":"risk","delta":{"kind":"operation","op":"mul","args":[
           {"kind":"field","path":"amount"},{"kind":"variable","name":"limit"}]},"next":"c"},
         {"type":"connectorCheck","id":"k","connectorRef":"db@v1","operation":"lookup","inputMap":{"id":{"kind":"field","path":"customer.email"}},
           "outputAs":"row","onSuccess":"sub","onError":"o2","onErrorBehavior":"retryThenFlag","retryCount":2,"timeoutMs":500},
         {"type":"subRuleset","id":"sub","rulesetRef":"child@v2","inputMap":{"x":{"kind":"literal","value":"é"}},"outputAs":"child","next":"h"},
         {"id":"h","type":"routeHint","hint":"manual","next":"o1"},
         {"type":"outcome","id":"o1","outcome":"flag","hard":true,"reasonCode":"R1","reasonText":"Amount {amount}","severity":"critical"},
         {"type":"outcome","id":"o2","outcome":"pass","hard":false,"reasonCode":"OK"}]}
        """;

    [Fact]
    public void Deserialize_EveryNodeType_WritesBackTheSameCanonicalTextAndHash()
    {
        var doc = DslJson.Deserialize(EveryNode);
        var expected = CanonicalJson.Serialize(JsonNode.Parse(EveryNode));

        // Distinct keeps first-seen order, so the node types must appear in the same order as
        // NodeTypes.All.
        Assert.Equal(NodeTypes.All, doc.Nodes.Select(n => n.NodeType).Distinct());
        Assert.Equal(expected, CanonicalJson.Serialize(DslJson.ToJsonNode(doc)));
        var text = DslJson.Serialize(doc);
        // DslJson.Serialize leaves é unescaped, unlike the ASCII canonical form.
        Assert.Contains("\"value\":\"é\"", text);
        var again = DslJson.Deserialize(text);
        Assert.Equal(expected, CanonicalJson.Serialize(JsonNode.Parse(DslJson.Serialize(again))));
        // Equal hashes after the re-read show that parsing loses nothing the hash covers.
        Assert.Equal(DocumentHasher.ComputeHash(doc), DocumentHasher.ComputeHash(again));
    }

    [Fact]
    public void ComputeHash_IgnoresKeyOrderAndNumberSpellingButNotContent()
    {
        var doc = Fixtures.Doc("""
            {"type":"setVariable","id":"v","name":"x","expr":{"kind":"literal","value":1.50},"next":"o"},
            {"type":"outcome","id":"o","outcome":"pass","reasonCode":"OK","reasonText":"é"}
            """);
        // Same content as doc, with keys reordered, 1.50 written as 15e-1 and é written as an
        // escape sequence.
        var respelled = DslJson.Deserialize("""
            { "nodes": [ {"next":"o","expr":{"value":15e-1,"kind":"literal"},"name":"x","id":"v","type":"setVariable"},
              {"reasonText":"\u00e9","reasonCode":"OK","outcome":"pass","id":"o","type":"outcome"} ],
              "strategy":"firstMatch","contractVersion":"c@v1","name":"r","rulesetId":"r" }
            """);
        // Changing only the reason code must change the hash.
        var changed = doc with { Nodes = [doc.Nodes[0], ((OutcomeNode)doc.Nodes[1]) with { ReasonCode = "NO" }] };
        var hash = DocumentHasher.ComputeHash(doc);
        // Canonical serialization escapes to ASCII by default, so é becomes an escape sequence
        // before the UTF-8 bytes are hashed.
        var asciiCanonical = Encoding.UTF8.GetBytes(CanonicalJson.Serialize(DslJson.ToJsonNode(doc)));

        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(asciiCanonical)), hash);
        Assert.Equal(hash, DocumentHasher.ComputeHash(respelled));
        Assert.NotEqual(hash, DocumentHasher.ComputeHash(changed));
    }

    /// <summary>
    /// Rows: unknown type, missing type, outcome without reasonCode, empty next array, wrongly
    /// cased enum value, field expression without path, truncated text, and the literal null.
    /// </summary>
    [Theory]
    [InlineData(Head + """{"type":"bogus","id":"x"}]}""")]
    [InlineData(Head + """{"id":"x","hint":"h","next":"y"}]}""")]
    [InlineData(Head + """{"type":"outcome","id":"x","outcome":"pass"}]}""")]
    [InlineData(Head + """{"type":"routeHint","id":"x","hint":"h","next":[]}]}""")]
    [InlineData(Head + """{"type":"outcome","id":"x","outcome":"Pass","reasonCode":"OK"}]}""")]
    [InlineData(Head + """{"type":"setVariable","id":"x","name":"n","next":"y","expr":{"kind":"field"}}]}""")]
    [InlineData("""{"rulesetId":"r","name":""")]
    [InlineData("null")]
    public void Deserialize_TextThatIsNoDocument_ThrowsDslParseException(string json) =>
        Assert.Throws<DslParseException>(() => DslJson.Deserialize(json));

    /// <summary>
    /// Keys sort ordinally, so B precedes the lowercase keys. Numbers lose trailing zeros and
    /// exponents, and -0.0 becomes 0, while a 20-digit integer and 1e400 are kept as written.
    /// </summary>
    [Theory]
    [InlineData("""{"b":1,"a":{"d":[3,1],"c":null},"B":true}""", """{"B":true,"a":{"c":null,"d":[3,1]},"b":1}""")]
    [InlineData("[1.50,1e2,1.0E2,-0.0,0.10,1E-2,12345678901234567890,1e400]", "[1.5,100,100,0,0.1,0.01,12345678901234567890,1e400]")]
    public void Serialize_SortsKeysOrdinallyAndNormalizesNumbers(string json, string canonical) =>
        Assert.Equal(canonical, CanonicalJson.Serialize(JsonNode.Parse(json)));

    [Fact]
    public void Serialize_WrappedClrValues_AreNormalizedAndSortedToo()
    {
        // Values that wrap a decimal, a double and a dictionary get the same number normalization
        // and key sorting as parsed values.
        var node = new JsonArray(JsonValue.Create(1.50m), JsonValue.Create(1e2),
            JsonValue.Create(new Dictionary<string, decimal> { ["z"] = 1, ["y"] = 2.50m }));

        Assert.Equal("""[1.5,100,{"y":2.5,"z":1}]""", CanonicalJson.Serialize(node));
    }

    [Fact]
    public void Serialize_EscapesNonAsciiAndHtmlCharsOnlyInAsciiMode()
    {
        var node = JsonNode.Parse("""{"é":"<é\"\\&>"}""");

        // ASCII mode escapes <, >, & and the quote as unicode sequences, while the backslash keeps
        // its short escape.
        Assert.Equal("""{"\u00E9":"\u003C\u00E9\u0022\\\u0026\u003E"}""", CanonicalJson.Serialize(node));
        Assert.Equal("""{"é":"<é\"\\&>"}""", CanonicalJson.Serialize(node, asciiOnly: false));
    }
}
