using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace OpenRouterProxy.Transforms;

/// <summary>
/// Provides shared helpers for parsing and rewriting OpenAI-compatible request bodies.
/// </summary>
/// <remarks>
/// This keeps the request transform focused on routing behavior while preserving the
/// original JSON payload shape for both chat completions and responses API requests.
/// </remarks>
public static class LlmRequestTransformHelper
{
    private const string ChatCompletionsPath = "/chat/completions";
    private const string ResponsesPath = "/responses";

    /// <summary>
    /// Determines whether a request body should be parsed and potentially rewritten.
    /// </summary>
    /// <remarks>
    /// Both chat completions and responses calls carry the target model in a top-level
    /// <c>model</c> property, so the shared rewrite operation can be reused.
    /// </remarks>
    public static bool ShouldInspectModel(PathString requestPath)
    {
        return IsChatCompletionsRequest(requestPath) || IsResponsesRequest(requestPath);
    }

    /// <summary>
    /// Determines whether the incoming request targets the Chat Completions endpoint.
    /// </summary>
    public static bool IsChatCompletionsRequest(PathString requestPath)
    {
        // Suffix match with any prefix, so "/v1/chat/completions" and "/api/chat/completions" both
        // qualify; a null path value yields false.
        return requestPath.Value?.EndsWith(ChatCompletionsPath, StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Determines whether the incoming request targets the Responses API endpoint.
    /// </summary>
    public static bool IsResponsesRequest(PathString requestPath)
    {
        return requestPath.Value?.EndsWith(ResponsesPath, StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Attempts to parse a JSON request body and extract the caller-specified model.
    /// </summary>
    public static bool TryParseBody(string body, out JsonNode? jsonNode, out string? requestedModel)
    {
        jsonNode = null;
        requestedModel = null;

        // Empty or whitespace bodies are rejected before parsing, since JsonNode.Parse would throw
        // on them.
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        try
        {
            jsonNode = JsonNode.Parse(body) as JsonObject;
            // A body that is not an object, such as "null" or an array, leaves a null node, so
            // this still returns true with both outputs null; a non-string model value is
            // returned as its JSON text.
            requestedModel = jsonNode?["model"]?.ToString();
            return true;
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught; callers forward the body untouched when this returns
            // false.
            return false;
        }
    }

    /// <summary>
    /// Rewrites the top-level <c>model</c> field before proxying the request.
    /// </summary>
    public static string RewriteModel(JsonNode jsonNode, string targetModel)
    {
        // Replaces the value in place on the caller's node and adds the property if absent; other
        // fields keep their order and values.
        jsonNode["model"] = targetModel;
        return jsonNode.ToJsonString();
    }
}
