using Microsoft.AspNetCore.Http;

namespace OpenRouterProxy;

public static class ProxyTargetUriBuilder
{
    private const string OpenRouterApiPrefix = "/api/v1";
    private const string OpenAiApiPrefix = "/v1";

    public static Uri Build(string apiBase, PathString requestPath, QueryString queryString)
    {
        if (!Uri.TryCreate(EnsureTrailingSlash(apiBase), UriKind.Absolute, out var baseUri))
        {
            throw new InvalidOperationException($"Invalid api_base value: '{apiBase}'");
        }

        var providerRelativePath = NormalizeProviderPath(requestPath);
        var targetPath = string.IsNullOrEmpty(providerRelativePath)
            ? queryString.ToString()
            : providerRelativePath + queryString.ToString();

        // Only a query string results when the path was just the prefix, e.g. "/api/v1?x=1"
        // resolves to the base with "?x=1". The "./" keeps the rest a path under api_base, so
        // extra slashes or a full URI in the request path cannot name another host.
        return new Uri(baseUri, "./" + targetPath);
    }

    private static string EnsureTrailingSlash(string value)
    {
        return value.EndsWith('/') ? value : value + "/";
    }

    /// <summary>
    /// Strips "/api/v1" or "/v1" so the rest is relative to api_base: "/api/v1/chat/completions"
    /// becomes "chat/completions". Other paths only lose leading slashes, keeping the result
    /// relative.
    /// </summary>
    private static string NormalizeProviderPath(PathString requestPath)
    {
        var sourceRelativePath = requestPath.Value ?? string.Empty;
        if (sourceRelativePath.Equals(OpenRouterApiPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        if (sourceRelativePath.StartsWith($"{OpenRouterApiPrefix}/", StringComparison.OrdinalIgnoreCase))
        {
            return sourceRelativePath[(OpenRouterApiPrefix.Length + 1)..];
        }

        if (sourceRelativePath.Equals(OpenAiApiPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        if (sourceRelativePath.StartsWith($"{OpenAiApiPrefix}/", StringComparison.OrdinalIgnoreCase))
        {
            return sourceRelativePath[(OpenAiApiPrefix.Length + 1)..];
        }

        return sourceRelativePath.TrimStart('/');
    }
}
