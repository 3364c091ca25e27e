using System.Collections.Concurrent;
using ZALLARIA.Shared.Models;

namespace ZALLARIA.Bridge.Services;

public class PluginRegistry
{
    private readonly ConcurrentDictionary<string, RegisteredPlugin> _plugins
        = new(StringComparer.OrdinalIgnoreCase);

    // Fires (pluginName, connected) on every Register / Unregister.
    public event Action<string, bool>? PluginStatusChanged;

    // Most recent active model the desktop host reported, kept so a freshly logged-in
    // app can pick it up without waiting for the next document switch.
    public string? LastModelName { get; private set; }
    public string? LastModelGuid { get; private set; }
    public void SetActiveModel(string? name, string? guid) { LastModelName = name; LastModelGuid = guid; }

    public void Register(PluginRegistration info)
    {
        var plugin = new RegisteredPlugin
        {
            Name         = info.Name,
            Port         = info.Port,
            Version      = info.Version,
            RegisteredAt = DateTime.UtcNow,
            LastSeen     = DateTime.UtcNow
        };
        // Registering again under the same name (case-insensitive) replaces the entry and resets
        // Port, RegisteredAt and LastSeen.
        _plugins[info.Name] = plugin;
        PluginStatusChanged?.Invoke(info.Name, true);
    }

    public void Unregister(string name)
    {
        _plugins.TryRemove(name, out _);
        // The event fires even when the name was not registered, so listeners can receive false
        // for an unknown plugin.
        PluginStatusChanged?.Invoke(name, false);
    }

    public bool IsConnected(string name) => _plugins.ContainsKey(name);

    public RegisteredPlugin? Get(string name)
    {
        _plugins.TryGetValue(name, out var p);
        return p;
    }

    /// <summary>
    /// ConcurrentDictionary.Values is a snapshot, so callers can iterate while plugins register or
    /// unregister.
    /// </summary>
    public IEnumerable<RegisteredPlugin> GetAll() => _plugins.Values;

    public void UpdateLastSeen(string name)
    {
        if (_plugins.TryGetValue(name, out var p))
            p.LastSeen = DateTime.UtcNow;
    }

    // Re-points a registered plugin at whichever port its proxy is actually listening on.
    public void SetActivePort(string name, int port)
    {
        // Zero or negative ports are ignored, so the previously known port stays in place.
        if (port <= 0) return;
        if (_plugins.TryGetValue(name, out var p))
            p.Port = port;
    }
}

public class RegisteredPlugin
{
    public string Name { get; set; } = "";
    public int Port { get; set; }
    public string Version { get; set; } = "";
    public DateTime RegisteredAt { get; set; }
    public DateTime LastSeen { get; set; }
}
