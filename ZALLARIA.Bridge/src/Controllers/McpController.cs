using System.Text;
using ZALLARIA.Bridge.Services;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace ZALLARIA.Bridge.Controllers;

/// <summary>
/// MCP (Model Context Protocol) endpoint.
///
/// Accepts tool-call requests from ZALLARIA AI chat and forwards them to
/// the bound BIM plugin (Revit) for execution. Returns the plugin's
/// response body and status code as they are.
///
/// POST /mcp
/// Body: { "tool": "tool_name", "params": { ... } }
/// </summary>
[ApiController]
[Route("mcp")]
public class McpController : ControllerBase
{
    private readonly PluginRegistry _registry;
    private readonly System.Net.Http.HttpClient _http;

    public McpController(PluginRegistry registry, IHttpClientFactory httpFactory)
    {
        _registry = registry;
        // The factory's pooled handlers are reused across requests, so each call does not open new sockets.
        _http = httpFactory.CreateClient();
        _http.Timeout = TimeSpan.FromSeconds(60);
    }

    [HttpPost]
    public async Task<IActionResult> Execute([FromBody] McpRequest? request)
    {
        if (request == null || string.IsNullOrEmpty(request.Tool))
            return BadRequest(new { error = "Missing 'tool' in request body." });

        var plugin = _registry.Get("revit");
        if (plugin == null)
        {
            return StatusCode(503, new
            {
                error = "Revit plugin not connected. Open Revit with the ZALLARIA add-in loaded, then try again.",
                retryable = false
            });
        }

        try
        {
            var payload = JsonConvert.SerializeObject(new
            {
                action = request.Tool,
                parameters = request.Params ?? new Dictionary<string, object>()
            });

            var content = new StringContent(payload, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync($"http://localhost:{plugin.Port}/execute", content);
            var body = await response.Content.ReadAsStringAsync();

            Response.StatusCode = (int)response.StatusCode;
            return Content(body, "application/json");
        }
        catch (TaskCanceledException)
        {
            return StatusCode(504, new
            {
                error = "Revit did not respond in time. The model may be busy. Please try again.",
                retryable = true
            });
        }
        catch (Exception ex)
        {
            return StatusCode(502, new
            {
                error = $"Could not reach Revit plugin: {ex.Message}",
                retryable = false
            });
        }
    }
}

public class McpRequest
{
    [JsonProperty("tool")]
    public string? Tool { get; set; }

    [JsonProperty("params")]
    public Dictionary<string, object>? Params { get; set; }
}
