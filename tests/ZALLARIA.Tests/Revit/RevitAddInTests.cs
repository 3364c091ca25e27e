/*
 * Drives the add-in through start-up, requests, a document closing, the ribbon command and
 * shutdown. Most tests first start a loopback listener on port 7432 that records what the add-in
 * posts to the bridge, then open a RevitSession. The session's HTTP client talks to the add-in's
 * server, which registers itself with port 7438. Host.Invoke runs host actions such as closing a
 * document or clicking the button and returns their result. The last test uses a paired bridge API
 * in place of the listener and sends an action through it.
 */
using System.Net;
using System.Net.Http;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Xunit;
using ZALLARIA.Bridge.Services;
using ZALLARIA.Tests.Bridge;

namespace ZALLARIA.Tests.Revit;

/// <summary>The add-in's start-up jobs on the Revit stand-in. They bind the fixed ports 7432 and 7438.</summary>
[Collection("Fixed ports")]
public class RevitAddInTests
{
    [Fact]
    public async Task Startup_serves_health_registers_as_revit_and_adds_the_ribbon_button()
    {
        // The listener starts before the session, so the registration posted at start-up is
        // recorded.
        await using var bridge = await Loopback.StartAsync(7432);
        using var revit = new RevitSession();

        Assert.Equal(Result.Succeeded, revit.Startup);
        var health = JObject.Parse(await revit.Http.GetStringAsync("/health"));
        Assert.Equal("revit", (string?)health["tool"]);
        var reg = JObject.Parse((await bridge.WaitForAsync("/plugins/register")).Body);
        Assert.Equal("revit", (string?)reg["name"]);
        Assert.Equal(7438, (int)reg["port"]!);
        Assert.Equal("2025", (string?)reg["version"]);
        // Start-up adds exactly one panel holding exactly one button.
        var panel = Assert.Single(Host.UIC.Panels);
        Assert.Equal("ZALLARIA", panel.Name);
        Assert.Equal("ZALLARIABridge", Assert.Single(panel.Items).Name);
    }

    [Fact]
    public async Task Execute_runs_actions_on_the_idle_loop_and_lists_the_supported_ones_for_an_unknown_action()
    {
        await using var bridge = await Loopback.StartAsync(7432);
        using var revit = new RevitSession();
        // A page in the user's browser may post here too; what it sends carries its origin, and is refused.
        var page = new HttpRequestMessage(HttpMethod.Post, "/execute") { Content = new StringContent("{\"action\":\"create_levels\",\"parameters\":{\"name\":\"L9\",\"elevation\":9000,\"commit\":true}}") };
        page.Headers.Add("Origin", "http://page.example");
        // A request carrying an Origin header is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await revit.Http.SendAsync(page)).StatusCode);

        // ExecuteAsync returns the status code with the parsed body; the two levels sit at 0 and
        // 4000 mm.
        var (_, levels) = await revit.ExecuteAsync("get_levels");
        Assert.Equal(new[] { "Level 1", "Level 2" }, levels["levels"]!.Select(l => (string?)l["name"]));
        Assert.Equal(new[] { 0.0, 4000.0 }, levels["levels"]!.Select(l => (double)l["elevation_mm"]!));

        var (_, info) = await revit.ExecuteAsync("get_model_info");
        Assert.Equal("Project1", (string?)info["title"]);
        Assert.Equal("0001", (string?)info["project_number"]);
        Assert.Equal(new[] { "Level 1", "Level 2" }, info["levels"]!.Select(l => (string?)l));

        // An unknown action gives 500 with an error naming it and listing supported actions such
        // as get_levels.
        var (status, unknown) = await revit.ExecuteAsync("make_coffee");
        Assert.Equal(500, status);
        Assert.Contains("make_coffee", (string?)unknown["error"]);
        Assert.Contains("get_levels", (string?)unknown["error"]);
    }

    [Fact]
    public async Task Activating_a_model_posts_it_to_the_bridge_and_closing_it_posts_nulls()
    {
        await using var bridge = await Loopback.StartAsync(7432);
        using var revit = new RevitSession();

        var active = JObject.Parse((await bridge.WaitForAsync("/plugins/active-model")).Body);
        Assert.Equal("Project1", (string?)active["name"]);
        Assert.Equal(revit.Project.ProjectInformation.UniqueId, (string?)active["guid"]);
        Assert.Equal(7438, (int)active["port"]!);

        // Queued hits are drained so the wait below sees the post sent on closing, not the one
        // from activation.
        while (bridge.Hits.TryDequeue(out _)) { }
        Host.Invoke(() => { Host.Close(revit.Project); return 0; });
        var closed = JObject.Parse((await bridge.WaitForAsync("/plugins/active-model")).Body);
        // Closing the active model posts null name and guid.
        Assert.Equal(JTokenType.Null, closed["name"]!.Type);
        Assert.Equal(JTokenType.Null, closed["guid"]!.Type);
    }

    [Fact]
    public async Task The_ribbon_command_opens_the_home_page()
    {
        // The shell opens a URL through xdg-open here; a script of that name records what it is given.
        var bin = Directory.CreateTempSubdirectory().FullName;
        var opened = Path.Combine(bin, "opened.txt");
        // The script writes its first argument into opened.txt; owner read, write and execute let
        // the shell run it.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute | UnixFileMode.UserWrite);
        var path = Environment.GetEnvironmentVariable("PATH");
        // The temp directory is put first on PATH so this script is found before any other
        // xdg-open; the finally block restores PATH.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            await using var bridge = await Loopback.StartAsync(7432);
            using var revit = new RevitSession();

            Assert.Equal(Result.Succeeded, Host.Invoke(Host.Click));
            // The URL is opened without waiting, so the test polls for the file: up to 100 × 50
            // ms, about 5 s.
            for (var i = 0; i < 100 && !File.Exists(opened); i++) await Task.Delay(50);
            Assert.Equal(WebApp.Server.Url + "/projects", File.ReadAllText(opened).Trim());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public async Task Shutdown_unregisters_from_the_bridge_and_stops_the_server()
    {
        await using var bridge = await Loopback.StartAsync(7432);
        using var revit = new RevitSession();
        Assert.Equal("revit", (string?)JObject.Parse(await revit.Http.GetStringAsync("/health"))["tool"]);

        Assert.Equal(Result.Succeeded, revit.Shutdown());

        // Shutdown sends DELETE to the registration path, and afterwards the health request fails
        // because the server no longer answers.
        await bridge.WaitForAsync("/plugins/register/revit", "DELETE");
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => revit.Http.GetStringAsync("/health"));
    }

    [Fact]
    public async Task Bridge_execute_reaches_the_started_add_in_and_returns_its_levels()
    {
        await using var api = await BridgeApi.StartAsync();
        // Pairing comes before execute calls; the loop then waits up to about 5 s for the registry
        // to see revit connected.
        await api.PairAsync();
        using var revit = new RevitSession();
        for (var i = 0; i < 100 && !api.Get<PluginRegistry>().IsConnected("revit"); i++) await Task.Delay(50);

        var resp = await BridgeApi.ReadAsync(await api.PostJsonAsync("/bridge/execute", new { target = "revit", action = "get_levels", parameters = new { } }));

        // The bridge wraps the add-in's answer as result with no error, and the levels match the
        // direct call.
        Assert.Null((string?)resp["error"]);
        Assert.Equal(new[] { "Level 1", "Level 2" }, resp["result"]!["levels"]!.Select(l => (string?)l["name"]));
    }
}
