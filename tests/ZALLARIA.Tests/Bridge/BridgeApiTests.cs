/*
 * Drives the Bridge's local HTTP API end to end. Each test starts its own BridgeApi host and pairs
 * it when the route under test needs a session. Plug-ins are registered by posting a name and port
 * to /plugins/register. Where a plug-in must answer, a Loopback listener takes that port and
 * records what the Bridge forwards to its /execute route, so a test checks both the request sent
 * out and the answer wrapped back. Effects the HTTP answers don't show, such as
 * ConnectionService's connection or PluginRegistry's model, are read through api.Get<T>().
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using ZALLARIA.Bridge.Services;

namespace ZALLARIA.Tests.Bridge;

/// <summary>The Bridge's local API over HTTP, built by Program's own wiring.</summary>
public class BridgeApiTests
{
    /// <summary>
    /// Body for /plugins/register: name picks the plug-in slot (revit, navisworks) and port is
    /// where the Bridge forwards execute calls for it.
    /// </summary>
    private static object Registration(string name, int port) => new { name, port, version = "1.0" };

    [Fact]
    public async Task Pairing_callback_with_the_pending_state_connects_the_account()
    {
        await using var api = await BridgeApi.StartAsync();
        // The second argument comes back both in the callback page and as userEmail in
        // /pairing/status.
        var page = await api.PairAsync("tok-1", "ana@example.com");

        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("linked to ana@example.com", await page.Content.ReadAsStringAsync());
        var status = await BridgeApi.ReadAsync(await api.Http.GetAsync("/pairing/status"));
        Assert.True((bool)status["connected"]!);
        Assert.Equal("ana@example.com", (string?)status["userEmail"]);
    }

    [Theory]
    [InlineData("wrong", "tok", "did not match")]
    [InlineData("PENDING", null, "No session token")]
    public async Task Pairing_callback_without_a_matching_state_or_a_token_gives_the_error_page(string? state, string? token, string message)
    {
        await using var api = await BridgeApi.StartAsync();
        // The state the callback must match is read from the connect URL: the text after "state="
        // up to the next '&'.
        var pending = api.Get<ConnectionService>().BuildConnectUrl().Split("state=")[1].Split('&')[0];
        var query = (state == null ? "" : $"state={state.Replace("PENDING", pending)}&") + (token == null ? "" : $"token={token}&") + "email=a@b.c";

        var resp = await api.Http.GetAsync("/pairing/callback?" + query);

        Assert.Equal(HttpStatusCode.BadRequest, resp.StatusCode);
        Assert.Contains(message, await resp.Content.ReadAsStringAsync());
        // A rejected callback leaves the account unconnected.
        Assert.False(api.Get<ConnectionService>().IsConnected);
    }

    [Fact]
    public async Task Execute_and_mcp_need_the_session_token_while_plugins_status_and_pairing_do_not()
    {
        await using var api = await BridgeApi.StartAsync();
        await api.PairAsync("tok-1");
        // Clears whatever Authorization header the client holds after pairing, so the routes below
        // are called with no token.
        api.Http.DefaultRequestHeaders.Authorization = null;

        Assert.Equal(HttpStatusCode.Unauthorized, (await api.PostJsonAsync("/bridge/execute", new { target = "revit", action = "get_levels" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.PostJsonAsync("/mcp", new { tool = "get_levels" })).StatusCode);
        // A bearer token other than the paired one is refused the same way as none.
        api.Http.DefaultRequestHeaders.Add("Authorization", "Bearer other");
        Assert.Equal(HttpStatusCode.Unauthorized, (await api.PostJsonAsync("/mcp", new { tool = "get_levels" })).StatusCode);

        // These four routes answer 200 with no Authorization header at all.
        Assert.Equal(HttpStatusCode.OK, (await api.PostJsonAsync("/plugins/register", Registration("navisworks", 7434))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await api.Http.GetAsync("/plugins/status")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await api.Http.GetAsync("/bridge/status")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await api.Http.GetAsync("/pairing/status")).StatusCode);
    }

    [Fact]
    public async Task Plugin_registry_registers_moves_the_revit_port_keeps_the_model_and_unregisters()
    {
        await using var api = await BridgeApi.StartAsync();
        await api.PostJsonAsync("/plugins/register", Registration("revit", 7438));
        await api.PostJsonAsync("/plugins/register", Registration("navisworks", 7434));

        // The port in the active-model body moves revit from 7438 to 7440, as the plugins status
        // below shows.
        await api.PostJsonAsync("/plugins/active-model", new { name = "Tower.rvt", guid = "g-1", port = 7440 });

        var status = await BridgeApi.ReadAsync(await api.Http.GetAsync("/plugins/status"));
        Assert.True((bool)status["revit"]!);
        Assert.True((bool)status["navisworks"]!);
        Assert.Equal(7440, (int)status["plugins"]!.Single(p => (string?)p["name"] == "revit")["port"]!);
        var registry = api.Get<PluginRegistry>();
        Assert.Equal(("Tower.rvt", "g-1"), (registry.LastModelName, registry.LastModelGuid));

        // Unregistering by name in the path leaves only revit in /bridge/status.
        await api.Http.DeleteAsync("/plugins/register/navisworks");
        var bridge = await BridgeApi.ReadAsync(await api.Http.GetAsync("/bridge/status"));
        Assert.Equal(new[] { "revit" }, bridge["plugins"]!.Select(p => (string?)p["name"]));
    }

    [Fact]
    public async Task Bridge_execute_forwards_action_and_parameters_and_wraps_the_plugin_answer()
    {
        await using var plugin = await Loopback.StartAsync(handler: ctx => ctx.Response.WriteAsync("{\"levels\":[\"Level 1\"]}"));
        await using var api = await BridgeApi.StartAsync();
        await api.PairAsync();
        await api.PostJsonAsync("/plugins/register", Registration("navisworks", plugin.Port));

        // The Bridge posts action and parameters to the registered port's /execute and wraps the
        // plug-in's JSON under result, with action echoed, connected true and error null.
        var resp = await BridgeApi.ReadAsync(await api.PostJsonAsync("/bridge/execute",
            new { target = "navisworks", action = "find_items", parameters = new { name = "Duct*" } }));

        var sent = JObject.Parse((await plugin.WaitForAsync("/execute")).Body);
        Assert.Equal("find_items", (string?)sent["action"]);
        Assert.Equal("Duct*", (string?)sent["parameters"]!["name"]);
        Assert.Equal("Level 1", (string?)resp["result"]!["levels"]![0]);
        Assert.Equal("find_items", (string?)resp["action"]);
        Assert.True((bool)resp["connected"]!);
        Assert.Null((string?)resp["error"]);

        // An error status from the plug-in is a failure, not a result.
        plugin.Handler = async ctx => { ctx.Response.StatusCode = 500; await ctx.Response.WriteAsync("{\"error\":\"No active Navisworks document\"}"); };
        // With a 500 from the plug-in, its error text lands in error and result is null.
        var failed = await BridgeApi.ReadAsync(await api.PostJsonAsync("/bridge/execute", new { target = "navisworks", action = "find_items" }));
        Assert.Contains("No active Navisworks document", (string?)failed["error"]);
        Assert.Null((string?)failed["result"]);
    }

    [Fact]
    public async Task Bridge_execute_reports_a_target_that_is_not_registered_or_cannot_be_reached()
    {
        await using var api = await BridgeApi.StartAsync();
        await api.PairAsync();

        // Nothing is registered as revit: the error starts with the display name, and retryable
        // and connected are false.
        var missing = await BridgeApi.ReadAsync(await api.PostJsonAsync("/bridge/execute", new { target = "revit", action = "get_levels" }));
        Assert.StartsWith("Revit is not connected.", (string?)missing["error"]);
        Assert.False((bool)missing["retryable"]!);
        Assert.False((bool)missing["connected"]!);

        // Port 1 is taken as unreachable, so forwarding fails to connect; the Bridge reports a
        // lost connection and marks navisworks disconnected in the registry.
        await api.PostJsonAsync("/plugins/register", Registration("navisworks", 1));
        var lost = await BridgeApi.ReadAsync(await api.PostJsonAsync("/bridge/execute", new { target = "navisworks", action = "x" }));
        Assert.StartsWith("Lost connection to navisworks.", (string?)lost["error"]);
        Assert.False((bool)lost["retryable"]!);
        Assert.False((bool)lost["connected"]!);
        Assert.False(api.Get<PluginRegistry>().IsConnected("navisworks"));
    }

    [Fact]
    public async Task Mcp_forwards_the_tool_to_revit_and_passes_its_body_and_status_back()
    {
        await using var revit = await Loopback.StartAsync(handler: async ctx =>
        {
            // Answers 422 with an error body, so the test can see the status and body pass through
            // unchanged.
            ctx.Response.StatusCode = 422;
            await ctx.Response.WriteAsync("{\"error\":\"bad level\"}");
        });
        await using var api = await BridgeApi.StartAsync();
        await api.PairAsync();

        // A body without tool is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await api.PostJsonAsync("/mcp", new { @params = new { } })).StatusCode);
        // With a tool but no revit registered, the answer is 503.
        Assert.Equal((HttpStatusCode)503, (await api.PostJsonAsync("/mcp", new { tool = "get_levels" })).StatusCode);

        await api.PostJsonAsync("/plugins/register", Registration("revit", revit.Port));
        // tool becomes action and @params becomes parameters in the forwarded body; the plug-in's
        // 422 and error body come back as they were.
        var resp = await api.PostJsonAsync("/mcp", new { tool = "create_level", @params = new { elevation = 3 } });

        var sent = JObject.Parse((await revit.WaitForAsync("/execute")).Body);
        Assert.Equal("create_level", (string?)sent["action"]);
        Assert.Equal(3, (int)sent["parameters"]!["elevation"]!);
        Assert.Equal((HttpStatusCode)422, resp.StatusCode);
        Assert.Equal("bad level", (string?)(await BridgeApi.ReadAsync(resp))["error"]);
    }
}
