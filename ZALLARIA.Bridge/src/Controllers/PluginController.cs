/*
 * Endpoints that plugins call to announce themselves. Register and Unregister update the shared
 * PluginRegistry and notify the ZALLARIA API of the connected state. ActiveModel always treats the
 * sender as "revit": it records its port, its last-seen time and the open model, then forwards the
 * model to the API. GetStatus reports the registry contents.
 */
using ZALLARIA.Bridge.Services;
using ZALLARIA.Shared.Models;
using Microsoft.AspNetCore.Mvc;

namespace ZALLARIA.Bridge.Controllers;

[ApiController]
[Route("plugins")]
public class PluginController : ControllerBase
{
    private readonly PluginRegistry _registry;
    private readonly ZALLARIAApiClient _zallariaApi;

    public PluginController(PluginRegistry registry, ZALLARIAApiClient zallariaApi)
    {
        _registry = registry;
        _zallariaApi = zallariaApi;
    }

    [HttpPost("register")]
    public IActionResult Register([FromBody] PluginRegistration info)
    {
        _registry.Register(info);
        _zallariaApi.NotifyPluginStatusAsync(info.Name, connected: true);
        return Ok(new { success = true, registered = info.Name });
    }

    [HttpDelete("register/{name}")]
    public IActionResult Unregister(string name)
    {
        _registry.Unregister(name);
        _zallariaApi.NotifyPluginStatusAsync(name, connected: false);
        return Ok(new { success = true });
    }

    /// <summary>
    /// Receives the model currently active in Revit and the plugin's port.
    /// </summary>
    [HttpPost("active-model")]
    public IActionResult ActiveModel([FromBody] ActiveModelInfo? info)
    {
        // The pattern is false for a missing body, a null Port, zero or a negative number, so only
        // a positive port replaces the stored one. For example, Port 0 keeps the previous port.
        if (info?.Port is > 0)
            _registry.SetActivePort("revit", info.Port!.Value);

        _registry.UpdateLastSeen("revit");
        // An empty body still reaches here, passing null name and guid to the registry and the
        // API.
        _registry.SetActiveModel(info?.Name, info?.Guid);
        _zallariaApi.NotifyActiveModelAsync(info?.Name, info?.Guid);
        return Ok(new { success = true });
    }

    [HttpGet("status")]
    public IActionResult GetStatus()
    {
        return Ok(new
        {
            revit = _registry.IsConnected("revit"),
            navisworks = _registry.IsConnected("navisworks"),
            plugins = _registry.GetAll()
        });
    }
}

public class ActiveModelInfo
{
    public string? Name { get; set; }
    public string? Guid { get; set; }
    public int? Port { get; set; }
}
