/*
 * Runs the proxy end to end on loopback. A local upstream app records every request it receives,
 * and a second app, built with the in-memory YARP route, cluster and LlmModelTransformProvider,
 * forwards client calls to it. Each call is checked for the rule chosen and for the rewritten
 * path, Authorization header and body. At the end, the file log the proxy writes is read.
 * StartOnLoopbackAsync gives each app a free port, and ReadShared reads the log while the logger
 * still holds it open.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using OpenRouterProxy.Logging;
using OpenRouterProxy.Models;
using OpenRouterProxy.Transforms;
using Xunit;
using Yarp.ReverseProxy.Configuration;

namespace OpenRouterProxy.Tests;

public class ProxyTests
{
    /// <summary>
    /// A record, so a whole forwarded request can be compared in one Assert.Equal.
    /// </summary>
    private sealed record UpstreamRequest(string Method, string PathAndQuery, string? Authorization, string Host, string Body);

    [Fact]
    public async Task RequestsGoToTheChosenRuleRewritten()
    {
        // The stand-in for the upstream provider records each request and answers 200.
        var received = new ConcurrentQueue<UpstreamRequest>();
        // The upstream reads the full body before answering "ok" with status 200, so by the time
        // the client gets its response the entry is already queued.
        await using var upstream = await StartOnLoopbackAsync(WebApplication.CreateBuilder(), app => app.Run(async context =>
        {
            using var reader = new StreamReader(context.Request.Body);
            received.Enqueue(new UpstreamRequest(
                context.Request.Method,
                $"{context.Request.Path}{context.Request.QueryString}",
                context.Request.Headers.Authorization,
                context.Request.Host.Value!,
                await reader.ReadToEndAsync()));
            await context.Response.WriteAsync("ok");
        }));
        var upstreamUri = new Uri(upstream.Urls.First());

        // The two rules point at different paths on the same upstream, so the received path shows
        // which rule was used. The exact openai/gpt-4o rule is listed second, so it wins by
        // matching the name exactly, not by position.
        var configText = $$"""
        {
          "models": [
            { "model_name": "*", "target_model": "GLM-5", "api_key": "star-key", "api_base": "{{upstreamUri}}star" },
            { "model_name": "openai/gpt-4o", "target_model": "x/{model_without_provider}", "api_key": "exact-key", "api_base": "{{upstreamUri}}exact/v4/" }
          ]
        }
        """;
        var logPath = Path.Combine(Directory.CreateTempSubdirectory("openrouter-proxy-log-").FullName, "proxy.log");

        // Wired as Program.Main wires it for --verbose-body --log-folder, on plain HTTP.
        var config = JsonSerializer.Deserialize<ProxyConfig>(configText, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        var builder = WebApplication.CreateBuilder();
        builder.Logging.AddProvider(new FileLoggerProvider(logPath));
        builder.Services.AddSingleton<ProxyConfig>(config);
        // Verbose together with LogBodies makes the proxy log the selected rule and the
        // transformed body, which the final asserts look for.
        builder.Services.AddSingleton(new ProxyDiagnosticsOptions { Verbose = true, LogBodies = true });
        // A single catch-all route sends every path to the one cluster.
        var routes = new[]
        {
            new RouteConfig { RouteId = "openrouter-route", ClusterId = "llm-cluster", Match = new RouteMatch { Path = "{**catch-all}" } }
        };
        var clusters = new[]
        {
            new ClusterConfig
            {
                ClusterId = "llm-cluster",
                Destinations = new Dictionary<string, DestinationConfig>
                {
                    ["primary"] = new DestinationConfig { Address = Program.GetProxyTarget(config) }
                }
            }
        };
        // AddTransforms attaches the provider's rewrites to the in-memory route.
        builder.Services.AddReverseProxy()
            .LoadFromMemory(routes, clusters)
            .AddTransforms<LlmModelTransformProvider>();
        await using var proxy = await StartOnLoopbackAsync(builder, app => app.MapReverseProxy());

        using var client = new HttpClient { BaseAddress = new Uri(proxy.Urls.First()) };
        // The client sends its own key, and every expected Authorization is the rule's key, so the
        // header must be replaced, not passed through.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "client-key");

        // Sends one request, requires 200, and takes the single queued upstream entry. Calls are
        // sequential, so that entry belongs to this call.
        async Task<UpstreamRequest> SendAsync(HttpMethod method, string path, string? body = null)
        {
            using var request = new HttpRequestMessage(method, path);
            if (body is not null)
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            }

            using var response = await client.SendAsync(request);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.True(received.TryDequeue(out var upstreamRequest));
            return upstreamRequest;
        }

        // An exact rule with a template target.
        var chat = await SendAsync(HttpMethod.Post, "/api/v1/chat/completions",
            """{"model":"openai/gpt-4o","messages":[{"role":"user","content":"hi"}],"temperature":0.5}""");
        // The /api/v1 prefix is stripped and the rest is appended to /exact/v4/. openai/gpt-4o
        // becomes x/gpt-4o, the other fields keep their order, and Host is the upstream's
        // authority rather than the proxy's.
        Assert.Equal(new UpstreamRequest("POST", "/exact/v4/chat/completions", "Bearer exact-key", upstreamUri.Authority,
            """{"model":"x/gpt-4o","messages":[{"role":"user","content":"hi"}],"temperature":0.5}"""), chat);

        // A model that no rule names goes to "*"; /responses is cleaned.
        var responses = await SendAsync(HttpMethod.Post, "/v1/responses", """
            {"model":"other/model","user":"u1","session_id":"s1","stream":false,"input":[
              {"role":"system","content":"Be brief."},
              {"role":"developer","content":[{"type":"input_text","text":"Use JSON."}]},
              {"role":"user","content":"hello"}]}
            """);
        // other/model has no exact rule, so the "*" rule applies: model GLM-5, path
        // /star/responses, and key star-key.
        Assert.Equal("/star/responses", responses.PathAndQuery);
        Assert.Equal("Bearer star-key", responses.Authorization);
        // DeepEquals ignores property order, which matters because instructions is added after
        // input. The body is passed as the failure message.
        Assert.True(JsonNode.DeepEquals(
            JsonNode.Parse("""{"model":"GLM-5","stream":false,"input":[{"role":"user","content":"hello"}],"instructions":"Be brief.\n\nUse JSON."}"""),
            JsonNode.Parse(responses.Body)), responses.Body);

        // A body that is not JSON is forwarded byte for byte, yet the "*" rule's path and key
        // still apply.
        var notJson = await SendAsync(HttpMethod.Post, "/api/v1/chat/completions", "not json {");
        Assert.Equal(("/star/chat/completions", "not json {"), (notJson.PathAndQuery, notJson.Body));

        // A GET has no body and so no model, which selects the "*" rule; the query string is kept.
        var models = await SendAsync(HttpMethod.Get, "/api/v1/models?x=1");
        Assert.Equal(new UpstreamRequest("GET", "/star/models?x=1", "Bearer star-key", upstreamUri.Authority, ""), models);

        // The logger still holds the file, so it is read through a shared handle.
        var log = ReadShared(logPath);
        Assert.Contains("Selected model rule openai/gpt-4o with target template x/{model_without_provider}", log);
        Assert.Contains("""Transformed request body: {"model":"x/gpt-4o","messages":""", log);
    }

    private static async Task<WebApplication> StartOnLoopbackAsync(WebApplicationBuilder builder, Action<WebApplication> configure)
    {
        // Port 0 lets the OS pick a free port; after StartAsync, Urls reports the address actually
        // bound.
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 0));
        var app = builder.Build();
        configure(app);
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// FileShare.ReadWrite is required because FileLoggerProvider keeps the file open for writing
    /// with that sharing; a plain read-only open would be refused.
    /// </summary>
    internal static string ReadShared(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(stream).ReadToEnd();
    }
}
