/*
 * Holds the list of model rules read from the JSON "models" array.
 */
using System.Text.Json.Serialization;

namespace OpenRouterProxy.Models;

public record ProxyConfig
{
    [JsonPropertyName("models")]
    public List<ModelRule> Models { get; init; } = [];
}
