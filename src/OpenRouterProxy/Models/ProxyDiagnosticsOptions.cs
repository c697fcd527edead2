namespace OpenRouterProxy.Models;

public record ProxyDiagnosticsOptions
{
    /// <summary>
    /// Logs the proxy target, the selected rule and the model rewrite (--verbose).
    /// </summary>
    public bool Verbose { get; init; }

    /// <summary>
    /// Also logs request bodies, which may hold prompts (--verbose-body).
    /// </summary>
    public bool LogBodies { get; init; }
}
