using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using ZALLARIA.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace ZALLARIA.Bridge.Services;

/// <summary>
/// Persistent outbound connection from the desktop to the ZALLARIA server. Receives
/// commands ("request" envelopes), routes them to the local plugin (Revit by
/// default, Navisworks when targeted), and posts the result back as a "response"
/// envelope. No inbound port needed — all traffic flows over this outbound
/// WebSocket.
///
/// JSON field names are pinned with [JsonProperty]. Parameters are passed
/// through untouched.
/// </summary>
public class RelayClient : IDisposable
{
    private readonly AuthService _auth;
    private readonly PluginRegistry _registry;
    private readonly HttpClient _http;
    private CancellationTokenSource? _cts;
    private ClientWebSocket? _ws;
    private bool _disposed;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private int _backoffSeconds = 1;

    public RelayClient(AuthService auth, PluginRegistry registry)
    {
        _auth = auth;
        _registry = registry;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    }

    public Task StartAsync(CancellationToken ct)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // After sleep the TCP socket can silently half-open. Forcing a fresh
        // connect on resume avoids a stuck "connected" state where commands
        // never reach us.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        _ = Task.Run(() => RunAsync(_cts.Token));
        return Task.CompletedTask;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // Not paired yet — nothing to relay; wait for the user to connect.
            if (!_auth.IsPaired())
            {
                try { await Task.Delay(3000, ct); } catch { break; }
                continue;
            }

            try
            {
                await ConnectAndListenAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ZALLARIA Relay] connection ended: {ex.Message}");
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(_backoffSeconds), ct);
            }
            catch { break; }

            _backoffSeconds = Math.Min(_backoffSeconds * 2, 30);
        }
    }

    private async Task ConnectAndListenAsync(CancellationToken ct)
    {
        using var ws = new ClientWebSocket();
        var token = _auth.GetToken();
        ws.Options.SetRequestHeader("Authorization", $"Bearer {token}");
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
        await ws.ConnectAsync(new Uri(ZallariaUrls.RelayWsEndpoint), ct);
        _ws = ws;
        _backoffSeconds = 1;
        Console.WriteLine("[ZALLARIA Relay] connected");

        var buffer = new byte[65536];
        var sb = new StringBuilder();
        while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            sb.Clear();
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    return;
                }
                sb.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            } while (!result.EndOfMessage);

            var text = sb.ToString();
            // A disconnect or a new pairing ends this socket: what comes on it is the old session's.
            if (_auth.GetToken() != token)
            {
                ws.Abort();
                return;
            }
            // Fire and forget per-command so a slow plugin doesn't block the next one.
            _ = HandleMessageAsync(ws, text, ct);
        }
    }

    private async Task HandleMessageAsync(ClientWebSocket ws, string text, CancellationToken ct)
    {
        try
        {
            var msg = JsonConvert.DeserializeObject<RelayMessage>(text);
            if (msg == null || msg.Type != "request" || string.IsNullOrEmpty(msg.Id)) return;

            object payload;
            try
            {
                var data = await DispatchToPluginAsync(msg.Target, msg.Action, msg.Parameters, ct);
                payload = new { data };
            }
            catch (Exception ex)
            {
                payload = new { error = ex.Message, isError = true };
            }

            var responseJson = JsonConvert.SerializeObject(new
            {
                type = "response",
                id = msg.Id,
                payload,
            });
            await SendAsync(ws, responseJson, ct);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ZALLARIA Relay] failed to handle message: {ex.Message}");
        }
    }

    private async Task<object?> DispatchToPluginAsync(
        string? target,
        string? action,
        object? parameters,
        CancellationToken ct)
    {
        var name = string.IsNullOrEmpty(target) ? "revit" : target;
        var plugin = _registry.Get(name);
        if (plugin == null)
        {
            var friendly = name == "navisworks" ? "Navisworks" : "Revit";
            throw new Exception($"{friendly} is not connected. Open {friendly} with the ZALLARIA plugin active.");
        }

        // The plugin exposes POST /execute; we forward the action and parameters.
        var envelope = JsonConvert.SerializeObject(new { action, parameters });
        var resp = await _http.PostAsync(
            $"http://localhost:{plugin.Port}/execute",
            new StringContent(envelope, Encoding.UTF8, "application/json"),
            ct);
        var body = await resp.Content.ReadAsStringAsync();

        _registry.UpdateLastSeen(name);
        var data = JsonConvert.DeserializeObject<object>(body);
        // An error status is the plugin's failure: it goes back as an error, not as data.
        if (!resp.IsSuccessStatusCode)
            throw new Exception($"{name} failed ({(int)resp.StatusCode}): {(data as JObject)?["error"] ?? body}");
        return data ?? new { };
    }

    private async Task SendAsync(ClientWebSocket ws, string text, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        await _sendLock.WaitAsync(ct);
        try
        {
            await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct);
        }
        finally { _sendLock.Release(); }
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Resume)
        {
            Console.WriteLine("[ZALLARIA Relay] resume from sleep — forcing reconnect");
            // Reset backoff so the next attempt isn't delayed by exponential
            // climb from the pre-sleep state.
            _backoffSeconds = 1;
            try { _ws?.Abort(); } catch { }
        }
    }

    private sealed class RelayMessage
    {
        [JsonProperty("type")] public string? Type { get; set; }
        [JsonProperty("id")] public string? Id { get; set; }
        [JsonProperty("target")] public string? Target { get; set; }
        [JsonProperty("action")] public string? Action { get; set; }
        [JsonProperty("parameters")] public object? Parameters { get; set; }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch { }
        try { _cts?.Cancel(); } catch { }
        try { _ws?.Abort(); } catch { }
        _http.Dispose();
        _sendLock.Dispose();
    }
}
