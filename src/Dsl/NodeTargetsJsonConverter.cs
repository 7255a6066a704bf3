/*
 * Converts a node's targets between JSON and NodeTargets, accepting either a bare string or a
 * non-empty array of strings. Read enforces that every reference is non-blank, and Write emits a
 * bare string for a single target and an array otherwise.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Verdict.RuleEngine.Dsl;

/// <summary>
/// Reads/writes a node's targets (a single node ref or an array of refs).
/// </summary>
public sealed class NodeTargetsJsonConverter : JsonConverter<NodeTargets>
{
    public override NodeTargets Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Any other token, including null, numbers and objects, falls to the default branch and
        // throws.
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                string? single = reader.GetString();
                // Whitespace-only references are rejected as well as empty ones, so "  " fails
                // just like "".
                if (string.IsNullOrWhiteSpace(single))
                {
                    throw new JsonException("Node reference must not be empty.");
                }

                return new NodeTargets(single);
            case JsonTokenType.StartArray:
                var refs = new List<string>();
                // Each Read advances one token, and the loop stops at the array's closing bracket.
                // A nested array or object shows up as a non-string token and throws, so
                // ["a",["b"]] is rejected.
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    if (reader.TokenType != JsonTokenType.String)
                    {
                        throw new JsonException("Node reference arrays may only contain strings.");
                    }

                    string? item = reader.GetString();
                    if (string.IsNullOrWhiteSpace(item))
                    {
                        throw new JsonException("Node reference must not be empty.");
                    }

                    refs.Add(item);
                }

                // An empty array [] parses cleanly but would yield no targets, so it is rejected
                // here.
                if (refs.Count == 0)
                {
                    throw new JsonException("Node reference array must not be empty.");
                }

                return new NodeTargets(refs);
            default:
                throw new JsonException("Node reference must be a string or an array of strings.");
        }
    }

    public override void Write(Utf8JsonWriter writer, NodeTargets value, JsonSerializerOptions options)
    {
        // Writes the bare-string form; otherwise the references are written as an array in
        // enumeration order.
        if (value.IsSingle)
        {
            writer.WriteStringValue(value.Single);
            return;
        }

        writer.WriteStartArray();
        foreach (string id in value)
        {
            writer.WriteStringValue(id);
        }

        writer.WriteEndArray();
    }
}
