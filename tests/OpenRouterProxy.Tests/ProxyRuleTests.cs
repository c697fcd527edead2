/*
 * Checks the pure parts of request rewriting against literal inputs: building the upstream URI
 * from a rule's api_base and the incoming path, resolving a target model template, stripping
 * parameters from /responses bodies, moving instruction messages into instructions, and picking
 * the proxy destination from the rules. Each test calls one static method directly, so no server
 * or config file is involved.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using OpenRouterProxy.Models;
using OpenRouterProxy.Transforms;
using Xunit;

namespace OpenRouterProxy.Tests;

public class ProxyRuleTests
{
    [Theory]
    [InlineData("https://up.example/base", "/api/v1/chat/completions", "", "https://up.example/base/chat/completions")]
    [InlineData("https://up.example/base/", "/v1/embeddings", "?a=1", "https://up.example/base/embeddings?a=1")]
    [InlineData("https://up.example/base/", "/api/v1", "?x=1", "https://up.example/base/?x=1")]
    [InlineData("https://up.example/base", "/other/path", "", "https://up.example/base/other/path")]
    [InlineData("https://up.example/base", "/api/v1//other.example/x", "", "https://up.example/base//other.example/x")]
    [InlineData("https://up.example/base", "/v1/https://other.example/x", "", "https://up.example/base/https://other.example/x")]
    public void TargetUriIsTheRequestPathRelativeToApiBase(string apiBase, string path, string query, string expected)
    {
        Assert.Equal(new Uri(expected), ProxyTargetUriBuilder.Build(apiBase, new PathString(path), new QueryString(query)));
    }

    [Fact]
    public void TargetUriRejectsAnInvalidApiBase()
    {
        Assert.Throws<InvalidOperationException>(() => ProxyTargetUriBuilder.Build("not a url", new PathString("/v1/models"), QueryString.Empty));
    }

    /// <summary>
    /// "*" passes the requested model through, a fixed name replaces it, and {model} is substituted
    /// whole. {model_without_provider} drops only the text up to the first slash, so "a/b/c" gives
    /// "b/c". A null or empty requested model yields null, even for "*".
    /// </summary>
    [Theory]
    [InlineData("*", "openai/gpt-4o", "openai/gpt-4o")]
    [InlineData("GLM-5", "openai/gpt-4o", "GLM-5")]
    [InlineData("p/{model}", "openai/gpt-4o", "p/openai/gpt-4o")]
    [InlineData("{model_without_provider}", "a/b/c", "b/c")]
    [InlineData("x/{model}", null, null)]
    [InlineData("*", "", null)]
    public void TargetModelIsResolvedFromTheTemplate(string targetModel, string? requestedModel, string? expected)
    {
        Assert.Equal(expected, LlmModelTransformRules.ResolveTargetModel(targetModel, requestedModel));
    }

    [Fact]
    public void UnsupportedParametersAreRemovedOnlyFromResponses()
    {
        // On a chat completions path nothing is removed and the result list is empty, so "user"
        // survives.
        var chat = Parse("""{"model":"m","user":"u"}""");
        Assert.Empty(LlmModelTransformRules.RemoveUnsupportedParameters(chat, new PathString("/api/v1/chat/completions")));
        Assert.Equal("u", chat["user"]?.ToString());

        // On a /responses path, including one with a trailing slash, the four keys are returned in
        // body order and deleted, while model and stream are kept in place.
        var responses = Parse("""{"model":"m","user":"u","session_id":"s","trace":{},"prompt_cache_retention":"24h","stream":true}""");
        Assert.Equal(
            ["user", "session_id", "trace", "prompt_cache_retention"],
            LlmModelTransformRules.RemoveUnsupportedParameters(responses, new PathString("/v1/responses/")));
        Assert.Equal("""{"model":"m","stream":true}""", responses.ToJsonString());
    }

    [Fact]
    public void InstructionMessagesMoveFromInputToInstructions()
    {
        // Mixes system and developer roles, a capitalised "System", string, object and array
        // content, and a developer message whose only part is an image.
        var body = Parse("""
            {"instructions":"Existing.","input":[
              {"role":"system","content":"As string."},
              {"role":"user","content":"hello"},
              {"role":"developer","content":{"text":"As object."}},
              {"role":"System","content":["Part one",{"type":"input_text","text":"part two"},{"type":"input_image"}]},
              {"role":"developer","content":[{"type":"input_image"}]}]}
            """);

        // Four messages move, including the image-only one, which adds no text. Separate messages
        // are joined to the existing instructions with blank lines, and parts within one array
        // join with a single newline. Image parts are skipped, and only the user message stays in
        // input.
        Assert.Equal(4, LlmModelTransformRules.MoveResponsesInstructionMessages(body, new PathString("/v1/responses")));
        Assert.Equal("Existing.\n\nAs string.\n\nAs object.\n\nPart one\npart two", body["instructions"]?.ToString());
        Assert.Equal("""[{"role":"user","content":"hello"}]""", body["input"]!.ToJsonString());

        // The same input on a chat completions path is left untouched and the count is zero.
        var chat = Parse("""{"input":[{"role":"system","content":"kept"}]}""");
        Assert.Equal(0, LlmModelTransformRules.MoveResponsesInstructionMessages(chat, new PathString("/v1/chat/completions")));
    }

    [Fact]
    public void ProxyTargetIsTheFirstAbsoluteApiBase()
    {
        // The first api_base is not an absolute URL, so it is skipped; the second is returned as
        // written, path included, ahead of the third.
        var config = new ProxyConfig
        {
            Models = [new ModelRule { ApiBase = "not a url" }, new ModelRule { ApiBase = "https://b.example/v1" }, new ModelRule { ApiBase = "https://c.example" }]
        };

        Assert.Equal("https://b.example/v1", Program.GetProxyTarget(config));
        Assert.Equal("http://127.0.0.1:1", Program.GetProxyTarget(new ProxyConfig { Models = [new ModelRule()] }));
    }

    /// <summary>
    /// AsObject throws if the parsed JSON is not an object.
    /// </summary>
    private static JsonObject Parse(string json)
    {
        return JsonNode.Parse(json)!.AsObject();
    }
}
