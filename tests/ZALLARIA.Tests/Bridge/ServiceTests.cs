/*
 * Tests the services Main starts beside the API against WebApp.Server, a shared listener standing
 * in for the web app. Its hits are cleared in the constructor, which xUnit runs for each test.
 * Private loops such as RelayClient.RunAsync and PluginLivenessMonitor.CheckAllAsync are called by
 * reflection, so a test decides when they run instead of waiting on timers. Posts the services
 * make on their own are found by polling the recorded hits for a path, a bearer token and a body
 * predicate.
 */
#nullable enable
using System.Diagnostics;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZALLARIA.Bridge.Services;

namespace ZALLARIA.Tests.Bridge;

/// <summary>
/// The services Main starts beside the API, taken from Program.ConfigureServices' singletons, with
/// WebApp.Server standing in for the web app and its relay (ws://same host/connect).
/// </summary>
public class ServiceTests
{
    /// <summary>
    /// Flags for finding the private instance methods called by reflection below.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    /// <summary>
    /// Tests in this class share WebApp.Server, so each one starts with an empty record.
    /// </summary>
    public ServiceTests() => WebApp.Server.Hits.Clear();

    private static object Registration(string name, int port) => new { name, port, version = "1.0" };

    /// <summary>Waits for a POST to the web app carrying <paramref name="token"/> whose body matches.</summary>
    private static async Task<JObject> PostedAsync(string path, string token, Func<JObject, bool> match)
    {
        // Polls for about five seconds. Matching on token and body skips earlier posts made for
        // another session or another plug-in.
        for (var i = 0; i < 100; i++)
        {
            var hit = WebApp.Server.Hits.FirstOrDefault(h => h.Path == path && h.Method == "POST"
                && h.Auth == "Bearer " + token && match(JObject.Parse(h.Body)));
            if (hit != null) return JObject.Parse(hit.Body);
            await Task.Delay(50);
        }
        throw new TimeoutException($"No matching POST {path} reached the web app.");
    }

    /// <summary>
    /// Sends the message as one text frame marked as the end of the message.
    /// </summary>
    private static Task SendAsync(WebSocket ws, object message) => ws.SendAsync(
        Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)), WebSocketMessageType.Text, true, default);

    private static async Task<JObject> ReceiveAsync(WebSocket ws)
    {
        var buffer = new byte[65536];
        // A single receive with a five-second cancellation; only the bytes of that one call are
        // parsed.
        var result = await ws.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token);
        return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
    }

    [Fact]
    public async Task Relay_forwards_requests_to_the_plugin_answers_by_id_and_reconnects_after_a_close()
    {
        // Each accepted socket reaches the test with a completion source. The server handler
        // awaits that source, so the socket stays open until the test releases it.
        var sockets = Channel.CreateUnbounded<(WebSocket ws, TaskCompletionSource done)>();
        WebApp.Server.Handler = async ctx =>
        {
            // Plain HTTP calls to the web app get "{}"; only the relay's upgrade requests are held
            // open.
            if (!ctx.WebSockets.IsWebSocketRequest) { await ctx.Response.WriteAsync("{}"); return; }
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            sockets.Writer.TryWrite((await ctx.WebSockets.AcceptWebSocketAsync(), done));
            await done.Task;
        };
        await using var revit = await Loopback.StartAsync(handler: ctx => ctx.Response.WriteAsync("{\"levels\":[\"Level 1\"]}"));
        await using var api = await BridgeApi.StartAsync();
        using var stop = new CancellationTokenSource();
        try
        {
            await api.PairAsync("tok-relay");
            await api.PostJsonAsync("/plugins/register", Registration("revit", revit.Port));
            // StartAsync first hooks SystemEvents.PowerModeChanged, which throws PlatformNotSupportedException
            // off Windows; run the loop it then starts (RunAsync) from the point after that hook.
            var run = (Task)typeof(RelayClient).GetMethod("RunAsync", Private)!.Invoke(api.Get<RelayClient>(), new object[] { stop.Token })!;
            // Waits up to five seconds for the relay to connect.
            var (ws, done) = await sockets.Reader.ReadAsync(new CancellationTokenSource(5000).Token);

            // A request with no target goes to revit, and the answer carries the same id with the
            // plug-in's JSON under payload.data.
            await SendAsync(ws, new { type = "request", id = "r1", action = "get_levels", parameters = new { level = "L1" } });
            var answer = await ReceiveAsync(ws);
            var sent = JObject.Parse((await revit.WaitForAsync("/execute")).Body);
            Assert.Equal(("get_levels", "L1"), ((string?)sent["action"], (string?)sent["parameters"]!["level"]));
            Assert.Equal(("response", "r1", "Level 1"), ((string?)answer["type"], (string?)answer["id"], (string?)answer["payload"]!["data"]!["levels"]![0]));

            // navisworks is not registered, so r2's answer is an error payload flagged isError.
            await SendAsync(ws, new { type = "request", id = "r2", target = "navisworks", action = "find_items" });
            var error = await ReceiveAsync(ws);
            Assert.Equal("r2", (string?)error["id"]);
            Assert.True((bool)error["payload"]!["isError"]!);
            Assert.StartsWith("Navisworks is not connected.", (string?)error["payload"]!["error"]);

            // A 500 from the plug-in becomes an isError payload carrying its text.
            revit.Handler = async ctx => { ctx.Response.StatusCode = 500; await ctx.Response.WriteAsync("{\"error\":\"Unknown action\"}"); };
            await SendAsync(ws, new { type = "request", id = "r3", action = "make_coffee" });
            var failed = await ReceiveAsync(ws);
            Assert.True((bool)failed["payload"]!["isError"]!);
            Assert.Contains("Unknown action", (string?)failed["payload"]!["error"]);

            // The stopwatch starts before the close, so the elapsed time spans the close and the
            // reconnect delay; it is checked to fall between 0.9 s and 3 s.
            var closed = Stopwatch.StartNew();
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", default);
            done.SetResult();
            var (ws2, again) = await sockets.Reader.ReadAsync(new CancellationTokenSource(5000).Token);
            Assert.InRange(closed.Elapsed.TotalSeconds, 0.9, 3); // back-off: 1 s after a connection that opened
            // Both /connect attempts, the first and the reconnect, carry the paired token.
            Assert.Equal(new[] { "Bearer tok-relay", "Bearer tok-relay" }, WebApp.Server.Hits.Where(h => h.Path == "/connect").Select(h => h.Auth));

            // Once the user disconnects, what comes on the old session's socket is not run: the socket ends.
            api.Get<ConnectionService>().Disconnect();
            await SendAsync(ws2, new { type = "request", id = "r4", action = "get_levels" });
            await Assert.ThrowsAnyAsync<WebSocketException>(() => ReceiveAsync(ws2));
            // Only r1 and r3 reached revit's /execute: r2 named an unregistered target and r4 was
            // not run.
            Assert.Equal(2, revit.Hits.Count(h => h.Path == "/execute"));

            // stop is cancelled before the held socket is released, and run is awaited so the loop
            // has ended before the test leaves.
            stop.Cancel();
            again.SetResult();
            await run;
        }
        finally
        {
            stop.Cancel();
            // Resets the shared listener so later tests get the default "{}" reply.
            WebApp.Server.Handler = null;
        }
    }

    [Fact]
    public async Task Tunnel_heartbeat_registers_the_device_only_when_paired_and_dispose_sends_the_delete()
    {
        await using var api = await BridgeApi.StartAsync();
        var tunnel = api.Get<TunnelService>();
        // With no session yet, RegisterAsync posts nothing.
        await tunnel.RegisterAsync();
        Assert.Empty(WebApp.Server.Hits);

        // Sets the session directly on AuthService, without the pairing callback.
        api.Get<AuthService>().SetSession("tok-tunnel", "ana@example.com");
        await tunnel.RegisterAsync();
        var hit = Assert.Single(WebApp.Server.Hits);
        Assert.Equal(("POST", "/api/bridge/register", "Bearer tok-tunnel"), (hit.Method, hit.Path, hit.Auth));
        var body = JObject.Parse(hit.Body);
        // tunnelUrl is sent as a JSON null.
        Assert.Equal(JTokenType.Null, body["tunnelUrl"]!.Type);
        Assert.Equal(("1.0.0", Environment.MachineName), ((string?)body["appVersion"], (string?)body["hostname"]));

        // The DELETE has reached the listener by the time Dispose returns, as the next line reads
        // it at once.
        tunnel.Dispose();
        var delete = WebApp.Server.Hits.Last();
        Assert.Equal(("DELETE", "/api/bridge/register", "Bearer tok-tunnel"), (delete.Method, delete.Path, delete.Auth));
    }

    [Fact]
    public async Task Plugin_and_model_changes_reach_the_web_app_once_paired_and_pairing_syncs_the_earlier_ones()
    {
        await using var api = await BridgeApi.StartAsync();
        await api.PostJsonAsync("/plugins/register", Registration("revit", 7438));
        await api.PostJsonAsync("/plugins/active-model", new { name = "Tower.rvt", guid = "g-1" });
        // Gives any unpaired change time to be posted before checking that none was.
        await Task.Delay(200);
        Assert.Empty(WebApp.Server.Hits);

        // Pairing posts the state built up before it: revit connected and the Tower.rvt model.
        await api.PairAsync("tok-sync");
        await PostedAsync("/api/bridge/plugin-status", "tok-sync", b => (string?)b["pluginName"] == "revit" && (bool)b["connected"]!);
        await PostedAsync("/api/bridge/active-model", "tok-sync", b => (string?)b["modelName"] == "Tower.rvt" && (string?)b["modelGuid"] == "g-1");

        await api.PostJsonAsync("/plugins/register", Registration("navisworks", 7434));
        await api.Http.DeleteAsync("/plugins/register/navisworks");
        await api.PostJsonAsync("/plugins/active-model", new { name = "Annex.rvt", guid = "g-2" });
        // Registering and then unregistering navisworks gives two plugin-status posts, connected
        // true and then false.
        await PostedAsync("/api/bridge/plugin-status", "tok-sync", b => (string?)b["pluginName"] == "navisworks" && (bool)b["connected"]!);
        await PostedAsync("/api/bridge/plugin-status", "tok-sync", b => (string?)b["pluginName"] == "navisworks" && !(bool)b["connected"]!);
        await PostedAsync("/api/bridge/active-model", "tok-sync", b => (string?)b["modelName"] == "Annex.rvt" && (string?)b["modelGuid"] == "g-2");
    }

    [Fact]
    public async Task Liveness_evicts_a_plugin_after_two_missed_health_checks_and_clears_the_revit_model()
    {
        // With no Handler set, this listener answers every request, /health included, with "{}".
        await using var navisworks = await Loopback.StartAsync();
        await using var api = await BridgeApi.StartAsync();
        await api.PairAsync("tok-live");
        // Port 1 is taken as unreachable, so revit's health checks fail.
        await api.PostJsonAsync("/plugins/register", Registration("revit", 1));
        await api.PostJsonAsync("/plugins/register", Registration("navisworks", navisworks.Port));
        await api.PostJsonAsync("/plugins/active-model", new { name = "Tower.rvt", guid = "g-1" });
        var registry = api.Get<PluginRegistry>();
        var monitor = api.Get<PluginLivenessMonitor>();
        // The timer's callback, run as two ticks without waiting for the interval.
        var check = typeof(PluginLivenessMonitor).GetMethod("CheckAllAsync", Private)!;

        // After one missed check revit is still registered; the second miss evicts it.
        await (Task)check.Invoke(monitor, null)!;
        Assert.True(registry.IsConnected("revit"));
        await (Task)check.Invoke(monitor, null)!;

        Assert.False(registry.IsConnected("revit"));
        Assert.True(registry.IsConnected("navisworks"));
        // Each tick checks navisworks' /health once, so two ticks give two GETs.
        Assert.Equal(2, navisworks.Hits.Count(h => h.Method == "GET" && h.Path == "/health"));
        // Evicting revit clears the last model and posts plugin-status false and an active-model
        // with a null modelName.
        Assert.Equal((null, null), (registry.LastModelName, registry.LastModelGuid));
        await PostedAsync("/api/bridge/plugin-status", "tok-live", b => (string?)b["pluginName"] == "revit" && !(bool)b["connected"]!);
        await PostedAsync("/api/bridge/active-model", "tok-live", b => b["modelName"]!.Type == JTokenType.Null);
    }

    [Fact]
    public async Task Update_check_with_an_empty_repo_setting_returns_at_once_and_stages_nothing()
    {
        // tests/run exports ZALLARIA_GITHUB_REPO= (.NET cannot set an empty variable in-process);
        // without it the test stops here, before the outside release feed could be called.
        Assert.Equal("", Environment.GetEnvironmentVariable("ZALLARIA_GITHUB_REPO"));
        await using var api = await BridgeApi.StartAsync();
        var updates = api.Get<UpdateService>();
        var raised = false;
        updates.UpdateReadyChanged += () => raised = true;

        var check = updates.CheckAndPrepareUpdateAsync();
        Assert.True(check.IsCompletedSuccessfully); // done before its first await: no request started
        await check;

        // No update is flagged, no event is raised, and LaunchUpdater has nothing to start.
        Assert.False(updates.UpdateReady || raised);
        Assert.Null(updates.AvailableVersion);
        Assert.False(updates.LaunchUpdater());
    }
}

/// <summary>
/// AutodeskApps' detection, in a temporary folder as in InstallCliTests.
/// </summary>
public sealed class AutodeskDetectionTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folders, as in InstallCliTests.
    /// </summary>
    private readonly HostFolders _folders = new();

    public void Dispose() => _folders.Dispose();

    [Fact]
    public void Installed_hosts_are_found_from_their_folders()
    {
        // Before any host folder exists, both launch calls return false.
        Assert.False(AutodeskApps.LaunchRevit() || AutodeskApps.LaunchNavisworks());

        // Creates empty executables under Autodesk/<product year> in the temporary working
        // directory.
        foreach (var exe in new[] { "Revit 2024/Revit.exe", "Revit 2026/Revit.exe", "Navisworks Manage 2025/Roamer.exe" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine("Autodesk", exe))!);
            File.WriteAllText(Path.Combine("Autodesk", exe), "");
        }
        // Revit 2023 has no Revit.exe, so only 2024 and 2026 are listed; versions are the year
        // taken from the folder name.
        Directory.CreateDirectory(Path.Combine("Autodesk", "Revit 2023")); // a folder without Revit.exe
        Assert.Equal(new[] { "2024", "2026" }, AutodeskApps.InstalledRevitVersions());
        Assert.Equal(new[] { "2025" }, AutodeskApps.InstalledNavisworksVersions());
    }
}
