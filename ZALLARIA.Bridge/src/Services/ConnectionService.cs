using ZALLARIA.Shared;

namespace ZALLARIA.Bridge.Services;

/// <summary>
/// Owns the bridge's connection state: the app is NOT usable until it is
/// connected. Connecting pairs (or logs in) a ZALLARIA account via the browser,
/// which hands the session token back to the bridge's own local callback server.
/// </summary>
public class ConnectionService
{
    private readonly AuthService _auth;
    private readonly TunnelService _tunnel;
    private readonly PluginRegistry _registry;
    private readonly ZALLARIAApiClient _api;
    private string? _pendingState;

    public ConnectionService(AuthService auth, TunnelService tunnel, PluginRegistry registry, ZALLARIAApiClient api)
    {
        _auth = auth;
        _tunnel = tunnel;
        _registry = registry;
        _api = api;
    }

    public bool IsConnected => _auth.IsPaired();
    public string? UserEmail => _auth.UserEmail;

    /// <summary>
    /// Builds the ZALLARIA connect URL and remembers a one-time state.
    /// </summary>
    public string BuildConnectUrl()
    {
        _pendingState = Guid.NewGuid().ToString("N");
        var redirect = $"http://localhost:{Program.BridgePort}/pairing/callback";
        return $"{ZallariaUrls.ConnectBridge}?state={_pendingState}&redirect_uri={Uri.EscapeDataString(redirect)}";
    }

    /// <summary>
    /// Completes a connection handed back by ZALLARIA (validates state, stores the
    /// session, syncs to the web app). Returns whether it succeeded and a message
    /// for the page.
    /// </summary>
    public (bool ok, string message) CompleteConnect(string? state, string? token, string? email)
    {
        if (string.IsNullOrEmpty(_pendingState))
            return (false, "No connection in progress. Start from the ZALLARIA Bridge window.");
        if (state != _pendingState)
            return (false, "Connection request expired or did not match. Please try again.");
        if (string.IsNullOrEmpty(token))
            return (false, "No session token was provided by ZALLARIA.");

        _auth.SetSession(token, email);
        _pendingState = null;
        _ = SyncToWebAppAsync();
        return (true, "Connected.");
    }

    private async Task SyncToWebAppAsync()
    {
        try
        {
            await _tunnel.RegisterAsync();
            foreach (var plugin in _registry.GetAll())
                await _api.NotifyPluginStatusAsync(plugin.Name, true);
            if (!string.IsNullOrEmpty(_registry.LastModelName))
                await _api.NotifyActiveModelAsync(_registry.LastModelName, _registry.LastModelGuid);
        }
        catch { /* best effort */ }
    }

    public void Disconnect()
    {
        _auth.ClearSession();
        _pendingState = null;
    }
}
