/*
 * Drives the add-in end to end over HTTP. The constructor resets Host, starts Host's idle loop on
 * a background thread, runs OnStartup through Host.Invoke, and then opens and activates the
 * project the same way. After that, ExecuteAsync posts an action and its parameters to /execute on
 * localhost:7438 and returns the status code and parsed JSON body. Dispose runs Shutdown only if
 * the test has not, then cancels the idle loop, waits for its thread and disposes the client, in
 * that order.
 */
using System.Net.Http;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using ZALLARIA.RevitPlugin;

namespace ZALLARIA.Tests.Revit;

/// <summary>
/// The add-in started as the RevitHost example starts it: a fresh stand-in application, its idle loop on
/// one thread, OnStartup, then "Project1" opened from the template and activated (raising ViewActivated).
/// </summary>
public sealed class RevitSession : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _idle;
    public ZALLARIAApplication App { get; } = new();
    public Result Startup { get; }
    public Document Project { get; }
    public HttpClient Http { get; } = new() { BaseAddress = new Uri("http://localhost:7438"), Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Set by Shutdown so that Dispose does not invoke OnShutdown a second time.
    /// </summary>
    private bool _shut;

    public RevitSession()
    {
        Host.Reset();
        // Background, so a loop that never sees the cancellation cannot keep the test process
        // alive.
        _idle = new Thread(() => Host.RunIdle(_stop.Token)) { IsBackground = true };
        _idle.Start();
        Startup = Host.Invoke(() => App.OnStartup(Host.UIC));
        Project = Host.Invoke(() => { var d = Host.Open("Project1"); Host.Activate(d); return d; });
    }

    public async Task<(int Status, JObject Body)> ExecuteAsync(string action, object? parameters = null)
    {
        // The body nests the parameters under "parameters"; an empty object is sent rather than
        // null when none are given.
        var body = Newtonsoft.Json.JsonConvert.SerializeObject(new { action, parameters = parameters ?? new { } });
        var resp = await Http.PostAsync("/execute", new StringContent(body, Encoding.UTF8, "application/json"));
        return ((int)resp.StatusCode, JObject.Parse(await resp.Content.ReadAsStringAsync()));
    }

    public Result Shutdown() { _shut = true; return Host.Invoke(() => App.OnShutdown(Host.UIC)); }

    public void Dispose()
    {
        if (!_shut) Shutdown();
        _stop.Cancel();
        _idle.Join();
        Http.Dispose();
    }
}
