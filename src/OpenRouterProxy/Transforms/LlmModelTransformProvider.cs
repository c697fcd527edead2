/*
 * Plugs into YARP and adds one request transform to every route. On model endpoints, the transform
 * reads the buffered JSON body to find the requested model. It then picks a config rule and points
 * the outgoing request at that rule's API base with its key. If the body parsed as an object, it
 * rewrites the body through LlmModelTransformRules and swaps in the new bytes. Two diagnostics
 * flags control logging: one for flow messages and one for request bodies.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Logging;
using OpenRouterProxy.Models;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Yarp.ReverseProxy.Transforms;
using Yarp.ReverseProxy.Transforms.Builder;

namespace OpenRouterProxy.Transforms;

public class LlmModelTransformProvider : ITransformProvider
{
    private readonly ProxyConfig _config;
    private readonly ProxyDiagnosticsOptions _diagnostics;
    private readonly ILogger<LlmModelTransformProvider> _logger;

    public LlmModelTransformProvider(
        ProxyConfig config,
        ProxyDiagnosticsOptions diagnostics,
        ILogger<LlmModelTransformProvider> logger)
    {
        _config = config;
        _diagnostics = diagnostics;
        _logger = logger;
    }

    /// <summary>
    /// No validation is done, so every route and cluster is accepted.
    /// </summary>
    public void ValidateRoute(TransformRouteValidationContext context) { }
    public void ValidateCluster(TransformClusterValidationContext context) { }

    public void Apply(TransformBuilderContext context)
    {
        context.AddRequestTransform(async transformContext =>
        {
            var request = transformContext.HttpContext.Request;
            // Only chat completion, responses and embeddings paths have their body read. On any
            // other path the model stays null, so FindRule falls back to the wildcard rule or the
            // first rule.
            var shouldRewriteModel = LlmModelTransformRules.ShouldRewriteModel(request.Path);
            string? requestedModel = null;
            JsonObject? jsonObject = null;
            LogVerbose(
                "Proxy request {Method} {Path}{QueryString}. Model rewrite endpoint: {ShouldRewriteModel}.",
                request.Method,
                request.Path.Value,
                request.QueryString.Value,
                shouldRewriteModel);

            if (shouldRewriteModel)
            {
                // Buffering lets the body be read here and then rewound, so YARP still sends the
                // full original body. leaveOpen stops the reader from closing the request stream
                // when it is disposed.
                request.EnableBuffering();

                using var reader = new StreamReader(request.Body, Encoding.UTF8, leaveOpen: true);
                var body = await reader.ReadToEndAsync();
                request.Body.Position = 0;
                LogBody("Original request body: {RequestBody}", body);

                if (!string.IsNullOrEmpty(body))
                {
                    try
                    {
                        // A JSON array or scalar body gives null here, which leaves the model
                        // unknown and skips the rewrite below. A non-string model value is read as
                        // its JSON text.
                        jsonObject = JsonNode.Parse(body) as JsonObject;
                        requestedModel = jsonObject?["model"]?.ToString();
                        LogVerbose("Requested model: {RequestedModel}.", requestedModel ?? "<missing>");
                    }
                    catch (JsonException)
                    {
                        LogVerbose("Request body is not valid JSON. Falling back to wildcard/default rule selection.");
                    }
                }
            }

            var rule = FindRule(requestedModel);
            // A null rule happens only when the config has no models at all, because FindRule
            // otherwise falls back to the first rule.
            if (rule == null)
            {
                LogVerbose("No model rule matched. Request will use the default YARP destination.");
                return;
            }

            // Build throws on an api_base that is not valid. The exception is not caught in this
            // transform.
            var targetUri = ProxyTargetUriBuilder.Build(rule.ApiBase, request.Path, request.QueryString);

            transformContext.ProxyRequest.RequestUri = targetUri;
            // Host is set to the target's authority, including a non-default port, so the upstream
            // sees its own name.
            transformContext.ProxyRequest.Headers.Host = targetUri.Authority;
            // The client's Authorization header is replaced by the rule's key.
            transformContext.ProxyRequest.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", rule.ApiKey);
            LogVerbose(
                "Selected model rule {ModelName} with target template {TargetModel}. Upstream target: {TargetUri}.",
                rule.ModelName,
                rule.TargetModel,
                targetUri);

            if (shouldRewriteModel && jsonObject != null)
            {
                try
                {
                    var resolvedTargetModel = LlmModelTransformRules.ResolveTargetModel(rule.TargetModel, requestedModel);
                    // The result is empty when the target is "*" or a placeholder template and the
                    // body has no model. The URI and key are already set at this point, so the
                    // original body goes to the rule's upstream.
                    if (string.IsNullOrWhiteSpace(resolvedTargetModel))
                    {
                        LogVerbose(
                            "Model rewrite skipped because target template {TargetModel} requires a request model, but no model was found.",
                            rule.TargetModel);
                        return;
                    }

                    // All edits are made on the same JsonObject and serialized once, so the new
                    // model, removed fields and moved instructions all end up in one body.
                    jsonObject["model"] = resolvedTargetModel;
                    var removedParameters = LlmModelTransformRules.RemoveUnsupportedParameters(jsonObject, request.Path);
                    var movedInstructionMessages = LlmModelTransformRules.MoveResponsesInstructionMessages(jsonObject, request.Path);
                    var body = jsonObject.ToJsonString();
                    var modifiedBytes = Encoding.UTF8.GetBytes(body);
                    LogVerbose("Resolved target model: {TargetModel}.", resolvedTargetModel);
                    if (removedParameters.Count > 0)
                    {
                        LogVerbose("Removed unsupported upstream parameters: {Parameters}.", string.Join(", ", removedParameters));
                    }

                    if (movedInstructionMessages > 0)
                    {
                        LogVerbose("Moved {MessageCount} responses instruction message(s) to top-level instructions.", movedInstructionMessages);
                    }

                    LogBody("Transformed request body: {RequestBody}", body);
                    // The new body may be longer or shorter than the original, so the request
                    // length, its header and any proxy content length that already exists are all
                    // set to the new byte count.
                    request.Body = new MemoryStream(modifiedBytes);
                    request.ContentLength = modifiedBytes.Length;
                    request.Headers.ContentLength = modifiedBytes.Length;

                    if (transformContext.ProxyRequest.Content != null)
                    {
                        transformContext.ProxyRequest.Content.Headers.ContentLength = modifiedBytes.Length;
                    }
                }
                catch (JsonException)
                {
                    // Body was not a recognised JSON structure — proxy as-is
                    LogVerbose("Model rewrite failed. Proxying the original request body.");
                }
            }
        });
    }

    /// <summary>
    /// Verbose messages are written at Information level, only when Verbose is set.
    /// </summary>
    private void LogVerbose(string message, params object?[] args)
    {
        if (_diagnostics.Verbose)
        {
            _logger.LogInformation(message, args);
        }
    }

    /// <summary>
    /// Bodies are logged only when LogBodies is set, separately from the Verbose flag.
    /// </summary>
    private void LogBody(string message, params object?[] args)
    {
        if (_diagnostics.LogBodies)
        {
            _logger.LogInformation(message, args);
        }
    }

    /// <summary>
    /// Model names are matched exactly and case-sensitively. With rules [gpt-4, *], a request for
    /// "m1" gets "*". With only [gpt-4], it gets gpt-4. A missing model goes straight to "*" or to
    /// the first rule.
    /// </summary>
    private ModelRule? FindRule(string? requestedModel)
    {
        if (!string.IsNullOrWhiteSpace(requestedModel))
        {
            var exact = _config.Models.FirstOrDefault(m => m.ModelName == requestedModel);
            if (exact != null)
            {
                return exact;
            }
        }

        return _config.Models.FirstOrDefault(m => m.ModelName == "*")
         ?? _config.Models.FirstOrDefault();
    }
}
