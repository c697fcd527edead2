using System.Text.Json.Serialization;

namespace OpenRouterProxy.Models;

public record ModelRule
{
    /// <summary>
    /// The requested model this rule matches exactly, or "*" for any model.
    /// </summary>
    [JsonPropertyName("model_name")]
    public string ModelName { get; init; } = string.Empty;

    /// <summary>
    /// A fixed model, "*", or a template with "{model}" or "{model_without_provider}".
    /// </summary>
    [JsonPropertyName("target_model")]
    public string TargetModel { get; init; } = string.Empty;

    [JsonPropertyName("api_key")]
    public string ApiKey { get; init; } = string.Empty;

    [JsonPropertyName("api_base")]
    public string ApiBase { get; init; } = string.Empty;
}
