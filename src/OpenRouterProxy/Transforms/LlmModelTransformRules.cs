/*
 * Helper functions the transform calls with the request path and the parsed body. Path checks
 * match a suffix after trimming trailing slashes, so any prefix such as /api/v1 or /v1 qualifies.
 * For responses requests, it removes listed top-level fields and moves system and developer
 * messages out of input into top-level instructions. ResolveTargetModel fills in a rule's target
 * template from the requested model.
 */
using Microsoft.AspNetCore.Http;
using System.Text.Json.Nodes;

namespace OpenRouterProxy.Transforms;

public static class LlmModelTransformRules
{
    /// <summary>
    /// Suffixes are matched without regard to case, so "/V1/Chat/Completions/" qualifies.
    /// </summary>
    private static readonly string[] ModelRewritePathSuffixes =
    [
        "/chat/completions",
        "/responses",
        "/embeddings"
    ];

    /// <summary>
    /// These fields are removed only on paths ending in /responses, and only at the top level of
    /// the body.
    /// </summary>
    private static readonly string[] UnsupportedResponsesParameters =
    [
        "user",
        "session_id",
        "trace",
        "prompt_cache_retention"
    ];

    public static bool ShouldRewriteModel(PathString requestPath)
    {
        var path = requestPath.Value?.TrimEnd('/');
        return !string.IsNullOrEmpty(path)
            && ModelRewritePathSuffixes.Any(suffix => path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<string> RemoveUnsupportedParameters(JsonObject jsonObject, PathString requestPath)
    {
        if (!IsResponsesRequest(requestPath))
        {
            return [];
        }

        // The list is created only when a field is actually present. The result gives the removed
        // names in array order.
        List<string>? removedParameters = null;
        foreach (var parameter in UnsupportedResponsesParameters)
        {
            if (!jsonObject.Remove(parameter))
            {
                continue;
            }

            removedParameters ??= [];
            removedParameters.Add(parameter);
        }

        return removedParameters ?? [];
    }

    public static int MoveResponsesInstructionMessages(JsonObject jsonObject, PathString requestPath)
    {
        if (!IsResponsesRequest(requestPath) || jsonObject["input"] is not JsonArray input)
        {
            return 0;
        }

        List<string>? instructions = null;
        List<int>? instructionIndexes = null;
        // Every system or developer message is marked for removal, even one with blank text. Items
        // that are not objects, and messages with other roles, stay in input.
        for (var index = 0; index < input.Count; index++)
        {
            if (input[index] is not JsonObject message)
            {
                continue;
            }

            var role = message["role"]?.ToString();
            if (!IsInstructionRole(role))
            {
                continue;
            }

            var instruction = ExtractText(message["content"]);
            if (!string.IsNullOrWhiteSpace(instruction))
            {
                instructions ??= [];
                instructions.Add(instruction);
            }

            instructionIndexes ??= [];
            instructionIndexes.Add(index);
        }

        if (instructionIndexes == null || instructionIndexes.Count == 0)
        {
            return 0;
        }

        // Removing from the end keeps the earlier indexes valid. Going forward would shift later
        // items and remove the wrong ones.
        for (var index = instructionIndexes.Count - 1; index >= 0; index--)
        {
            input.RemoveAt(instructionIndexes[index]);
        }

        // For example, input [system "A", user "hi", developer "B"] with instructions "X" becomes
        // input [user "hi"] and instructions "X\n\nA\n\nB", and the method returns 2.
        if (instructions is { Count: > 0 })
        {
            var movedInstructions = string.Join("\n\n", instructions);
            var existingInstructions = jsonObject["instructions"]?.ToString();
            jsonObject["instructions"] = string.IsNullOrWhiteSpace(existingInstructions)
                ? movedInstructions
                : existingInstructions + "\n\n" + movedInstructions;
        }

        return instructionIndexes.Count;
    }

    public static string? ResolveTargetModel(string targetModel, string? requestedModel)
    {
        if (targetModel == "*")
        {
            // A "*" target passes the requested model through unchanged, and gives null when there
            // is none.
            return string.IsNullOrWhiteSpace(requestedModel) ? null : requestedModel;
        }

        if (!UsesRequestedModelPlaceholder(targetModel))
        {
            return targetModel;
        }

        if (string.IsNullOrWhiteSpace(requestedModel))
        {
            return null;
        }

        // The placeholders are matched case-sensitively. For example, "p/{model_without_provider}"
        // with "v/m1" gives "p/m1", and "p/{model}" gives "p/v/m1".
        return targetModel
            .Replace("{model_without_provider}", StripProviderPrefix(requestedModel), StringComparison.Ordinal)
            .Replace("{model}", requestedModel, StringComparison.Ordinal);
    }

    private static bool UsesRequestedModelPlaceholder(string targetModel)
    {
        return targetModel.Contains("{model}", StringComparison.Ordinal)
            || targetModel.Contains("{model_without_provider}", StringComparison.Ordinal);
    }

    private static bool IsInstructionRole(string? role)
    {
        return role != null
            && (role.Equals("system", StringComparison.OrdinalIgnoreCase)
                || role.Equals("developer", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A string gives its value, and an object gives its "text". An array joins the text of its
    /// strings and objects with "\n", skipping blank items. Anything else gives null.
    /// </summary>
    private static string? ExtractText(JsonNode? content)
    {
        if (content == null)
        {
            return null;
        }

        if (content is JsonValue)
        {
            return content.ToString();
        }

        if (content is JsonObject contentObject)
        {
            return contentObject["text"]?.ToString();
        }

        if (content is not JsonArray contentArray)
        {
            return null;
        }

        List<string>? texts = null;
        foreach (var item in contentArray)
        {
            var text = item switch
            {
                JsonValue => item?.ToString(),
                JsonObject itemObject => itemObject["text"]?.ToString(),
                _ => null
            };

            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            texts ??= [];
            texts.Add(text);
        }

        return texts is { Count: > 0 } ? string.Join("\n", texts) : null;
    }

    private static bool IsResponsesRequest(PathString requestPath)
    {
        var path = requestPath.Value?.TrimEnd('/');
        return !string.IsNullOrEmpty(path)
            && path.EndsWith("/responses", StringComparison.OrdinalIgnoreCase);
    }

    private static string StripProviderPrefix(string model)
    {
        var separatorIndex = model.IndexOf('/');
        // Only the part up to the first slash is removed, so "a/b/c" becomes "b/c". A name with no
        // slash is returned unchanged.
        return separatorIndex < 0 ? model : model[(separatorIndex + 1)..];
    }
}
