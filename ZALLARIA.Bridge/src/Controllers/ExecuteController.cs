/*
 * Relays a web app request to a locally running BIM plugin and wraps the plugin's answer in a
 * BridgeResponse. Execute looks up the target in the shared PluginRegistry and posts the action
 * and parameters to that plugin's localhost /execute endpoint. Each outcome becomes a success or a
 * failure flagged as connected and retryable: a missing plugin, an error status, an unreachable
 * server, a timeout or any other exception. Every path returns HTTP 200, so callers read the
 * outcome from the body. A connection failure removes the plugin from the registry.
 */
using System.Net.Http.Json;
using System.Text;
using ZALLARIA.Bridge.Services;
using ZALLARIA.Shared.Models;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZALLARIA.Bridge.Controllers;

[ApiController]
[Route("bridge")]
public class ExecuteController : ControllerBase
{
    private readonly PluginRegistry _registry;
    private readonly IHttpClientFactory _httpFactory;

    public ExecuteController(PluginRegistry registry, IHttpClientFactory httpFactory)
    {
        _registry = registry;
        _httpFactory = httpFactory;
    }

    /// <summary>
    /// Receives a ZALLARIA web app request and forwards it to the target BIM plugin.
    /// </summary>
    [HttpPost("execute")]
    public async Task<IActionResult> Execute([FromBody] BridgeRequest request)
    {
        var plugin = _registry.Get(request.Target);

        if (plugin is null)
        {
            // Any target other than "revit", including an unknown name, is reported as Navisworks.
            var softwareName = request.Target == "revit" ? "Revit" : "Navisworks";
            return Ok(BridgeResponse.Failure(
                $"{softwareName} is not connected. " +
                $"Please open {softwareName} and ensure the ZALLARIA plugin is active.",
                connected: false, retryable: false));
        }

        try
        {
            var client = _httpFactory.CreateClient();
            // When the 30-second limit expires, HttpClient throws TaskCanceledException, which
            // lands in the retryable timeout branch below.
            client.Timeout = TimeSpan.FromSeconds(30);

            // Forward to the BIM plugin's local HTTP server
            var payload = JsonConvert.SerializeObject(new ExecuteRequest
            {
                Action = request.Action,
                Parameters = request.Parameters
            });

            var content = new StringContent(payload, Encoding.UTF8, "application/json");
            var response = await client.PostAsync(
                $"http://localhost:{plugin.Port}/execute", content);

            var responseJson = await response.Content.ReadAsStringAsync();
            // The body is deserialized as object so any JSON shape passes through. A JSON object
            // becomes a JObject, which the error branch reads "error" from. If the body is not
            // valid JSON, the parse throws and the generic catch reports a Bridge error.
            var resultData = JsonConvert.DeserializeObject<object>(responseJson);

            // This runs before the status check, so a plugin that answers with an error still
            // counts as seen.
            _registry.UpdateLastSeen(request.Target);
            // An error status (an unknown action, a failed operation) is the plugin's failure, not a result.
            if (!response.IsSuccessStatusCode)
                return Ok(BridgeResponse.Failure(
                    $"{request.Target} failed ({(int)response.StatusCode}): {(resultData as JObject)?["error"] ?? responseJson}",
                    retryable: false));
            return Ok(BridgeResponse.Success(resultData, request.Action));
        }
        catch (HttpRequestException)
        {
            // Plugin's local server is unreachable — unregister it
            _registry.Unregister(request.Target);
            // connected is false because the plugin was just unregistered, so later calls take the
            // not-connected branch until it registers again.
            return Ok(BridgeResponse.Failure(
                $"Lost connection to {request.Target}. The application may have closed unexpectedly.",
                connected: false, retryable: false));
        }
        catch (TaskCanceledException)
        {
            return Ok(BridgeResponse.Failure(
                $"Request to {request.Target} timed out. The model may be busy or very large.",
                retryable: true));
        }
        catch (Exception ex)
        {
            return Ok(BridgeResponse.Failure(
                $"Bridge error: {ex.Message}",
                retryable: true));
        }
    }

    /// <summary>Returns the status of all registered plugins.</summary>
    [HttpGet("status")]
    public IActionResult Status()
    {
        return Ok(new
        {
            running = true,
            bridgeVersion = "1.0.0",
            plugins = _registry.GetAll()
        });
    }
}
