using System.Net.Http;
using System.Text;
using ZALLARIA.Shared;
using Newtonsoft.Json;

namespace ZALLARIA.Bridge.Services;

public class TunnelService : IDisposable
{
    private readonly AuthService _auth;
    private readonly HttpClient _http;
    private Timer? _heartbeat;

    public TunnelService(AuthService auth)
    {
        _auth = auth;
        _http = new HttpClient();
    }

    public Task StartAsync(CancellationToken ct)
    {
        // A due time of zero sends the first registration at once, then again every 60 seconds.
        _heartbeat = new Timer(
            _ => { _ = RegisterAsync(); },
            null, TimeSpan.Zero, TimeSpan.FromSeconds(60));
        return Task.CompletedTask;
    }

    public async Task RegisterAsync()
    {
        // Skipped until paired. The timer keeps ticking, so registration starts within a minute of
        // pairing.
        if (!_auth.IsPaired()) return;
        try
        {
            // No tunnelUrl — the desktop opens an outbound connection to ZALLARIA's
            // relay, so nothing needs to know our public URL. The call keeps the
            // paired-device row up to date.
            var payload = JsonConvert.SerializeObject(new
            {
                tunnelUrl = (string?)null,
                appVersion = "1.0.0",
                hostname = Environment.MachineName,
            });
            var req = new HttpRequestMessage(HttpMethod.Post, ZallariaUrls.RegisterEndpoint);
            req.Headers.Add("Authorization", $"Bearer {_auth.GetToken()}");
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            await _http.SendAsync(req);
        }
        catch (Exception ex)
        {
            // Non-blocking — log and continue
            Console.WriteLine($"[ZALLARIA Bridge] Failed to register: {ex.Message}");
        }
    }

    public void Dispose()
    {
        // The heartbeat is stopped first so the timer queues no further registrations during the
        // disconnect call.
        _heartbeat?.Dispose();
        if (_auth.IsPaired())
        {
            // Best-effort HTTP cleanup, bounded by a short cancellation token so a
            // wedged send can't hang shutdown.
            try
            {
                var req = new HttpRequestMessage(HttpMethod.Delete, ZallariaUrls.DisconnectEndpoint);
                req.Headers.Add("Authorization", $"Bearer {_auth.GetToken()}");
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // Send is synchronous because Dispose cannot await. The two-second token caps how
                // long shutdown blocks here.
                _http.Send(req, cts.Token);
            }
            catch { }
        }
        _http.Dispose();
    }
}
