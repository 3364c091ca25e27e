using System.Collections.Concurrent;
using System.Net.Http;

namespace ZALLARIA.Bridge.Services;

/// <summary>
/// Periodically health-pings every registered plugin and removes the ones that
/// have stopped answering, so the UI and the web app reflect what is *actually*
/// running rather than what last registered.
///
/// A plugin that crashes or is killed never calls back to /plugins/unregister;
/// probing /health makes the status live regardless of how the plugin went away.
///
/// We require two consecutive failures before evicting, so a host that stalls
/// for a few seconds during a big save or sync is not flapped offline.
/// </summary>
public class PluginLivenessMonitor : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);
    private const int MaxFailures = 2;

    private readonly PluginRegistry _registry;
    private readonly ZALLARIAApiClient _api;
    private readonly HttpClient _http;
    private Timer? _timer;
    private readonly ConcurrentDictionary<string, int> _failures = new(StringComparer.OrdinalIgnoreCase);

    public PluginLivenessMonitor(PluginRegistry registry, ZALLARIAApiClient api)
    {
        _registry = registry;
        _api = api;
        // The two-second timeout keeps one hung plugin from stalling the sweep for long, since
        // plugins are probed one after another.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
    }

    /// <summary>
    /// The first check runs one interval (15 seconds) after Start and then repeats every interval.
    /// The callback does not wait for a sweep to finish.
    /// </summary>
    public void Start() => _timer = new Timer(_ => { _ = CheckAllAsync(); }, null, Interval, Interval);

    private async Task CheckAllAsync()
    {
        foreach (var plugin in _registry.GetAll())
        {
            // Use the last-known port: a plugin whose preferred port was taken
            // registers on a different one.
            var alive = await IsAliveAsync(plugin.Port);
            if (alive)
            {
                // Any success resets the streak, so only back-to-back failures count toward
                // eviction.
                _failures[plugin.Name] = 0;
                _registry.UpdateLastSeen(plugin.Name);
                continue;
            }

            // With MaxFailures 2 and a 15-second interval, a plugin that stops answering is
            // evicted on its second failed sweep, about 15 to 30 seconds later.
            var count = _failures.AddOrUpdate(plugin.Name, 1, (_, n) => n + 1);
            if (count >= MaxFailures)
            {
                // Dropping the count lets a plugin that registers again start from zero.
                _failures.TryRemove(plugin.Name, out _);
                _registry.Unregister(plugin.Name); // raises PluginStatusChanged(false)
                await _api.NotifyPluginStatusAsync(plugin.Name, connected: false);

                // The active model is only meaningful while a host is alive; clear
                // it so the next host that registers re-reports its own.
                if (string.Equals(plugin.Name, "revit", StringComparison.OrdinalIgnoreCase))
                {
                    _registry.SetActiveModel(null, null);
                    await _api.NotifyActiveModelAsync(null, null);
                }
            }
        }
    }

    private async Task<bool> IsAliveAsync(int port)
    {
        try
        {
            var resp = await _http.GetAsync($"http://localhost:{port}/health");
            return resp.IsSuccessStatusCode;
        }
        catch { return false; } // connection refused / timeout = gone
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _http.Dispose();
    }
}
