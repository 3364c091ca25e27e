using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZALLARIA.Tests.Bridge;

/// <summary>
/// A loopback HTTP listener standing in for a server outside the program (the web app, its relay,
/// a plug-in): it records every request and answers through <see cref="Handler"/> (200 "{}" when
/// none is set).
/// </summary>
public sealed class Loopback : IAsyncDisposable
{
    public record Hit(string Method, string Path, string Auth, string Body);

    private readonly WebApplication _app;
    public ConcurrentQueue<Hit> Hits { get; } = new();
    public Func<HttpContext, Task>? Handler { get; set; }
    public string Url { get; }
    public int Port => new Uri(Url).Port;

    private Loopback(WebApplication app, string url) { _app = app; Url = url; }

    public static async Task<Loopback> StartAsync(int port = 0, Func<HttpContext, Task>? handler = null)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        // The handler closes over self, which is set once the bound URL is known.
        Loopback? self = null;
        // WebSockets are enabled so a Handler can accept socket upgrades, as ServiceTests' relay
        // test does.
        app.UseWebSockets();
        app.Run(async ctx =>
        {
            var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            self!.Hits.Enqueue(new Hit(ctx.Request.Method, ctx.Request.Path, ctx.Request.Headers.Authorization.ToString(), body));
            ctx.Request.Body = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(body));
            if (self.Handler != null) await self.Handler(ctx);
            else await ctx.Response.WriteAsync("{}");
        });
        await app.StartAsync();
        // The first bound address gives the real port when 0 was asked for.
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        self = new Loopback(app, url) { Handler = handler };
        return self;
    }

    /// <summary>Waits up to five seconds for a request to <paramref name="path"/>.</summary>
    public async Task<Hit> WaitForAsync(string path, string method = "POST")
    {
        // 100 polls 50 ms apart make about five seconds. The earliest matching hit in arrival
        // order is returned, so a repeated path gives the first request.
        for (var i = 0; i < 100; i++)
        {
            var hit = Hits.FirstOrDefault(h => h.Path == path && h.Method == method);
            if (hit != null) return hit;
            await Task.Delay(50);
        }
        throw new TimeoutException($"No {method} {path} reached the listener.");
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
