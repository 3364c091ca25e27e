/*
 * Reports plugin connection changes and the active model to the ZALLARIA web app as JSON POSTs
 * that carry the bearer token. Both methods send nothing while unpaired and swallow any send
 * failure, so callers such as the liveness monitor and connection sync can await them without
 * handling errors.
 */
using System.Net.Http;
using System.Text;
using ZALLARIA.Shared;
using ZALLARIA.Shared.Models;
using Newtonsoft.Json;

namespace ZALLARIA.Bridge.Services;

public class ZALLARIAApiClient
{
    private readonly HttpClient _http;
    private readonly AuthService _auth;

    public ZALLARIAApiClient(AuthService auth)
    {
        _auth = auth;
        _http = new HttpClient();
    }

    public async Task NotifyPluginStatusAsync(string pluginName, bool connected)
    {
        if (!_auth.IsPaired()) return;
        try
        {
            // The timestamp is UTC at the moment this call runs, not when the plugin's state
            // changed.
            var payload = JsonConvert.SerializeObject(new { pluginName, connected, timestamp = DateTime.UtcNow });
            var req = new HttpRequestMessage(HttpMethod.Post, ZallariaUrls.PluginStatusEndpoint);
            req.Headers.Add("Authorization", $"Bearer {_auth.GetToken()}");
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            await _http.SendAsync(req);
        }
        catch { /* best effort — web app may be unreachable */ }
    }

    public async Task NotifyActiveModelAsync(string? modelName, string? modelGuid)
    {
        if (!_auth.IsPaired()) return;
        try
        {
            // Null name and guid serialize as JSON nulls, which is how the liveness monitor clears
            // the model once Revit stops answering.
            var payload = JsonConvert.SerializeObject(new { modelName, modelGuid, timestamp = DateTime.UtcNow });
            var req = new HttpRequestMessage(HttpMethod.Post, ZallariaUrls.ActiveModelEndpoint);
            req.Headers.Add("Authorization", $"Bearer {_auth.GetToken()}");
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            await _http.SendAsync(req);
        }
        catch { }
    }
}
