using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZALLARIA.Bridge.Controllers;
using ZALLARIA.Bridge.Services;

// Several tests bind the program's fixed ports (7432 and the plug-ins'), so none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALLARIA.Tests.Bridge;

/// <summary>
/// Points ZALLARIA_BASE_URL and ZALLARIA_RELAY_URL at one loopback listener before ZallariaUrls is
/// first read (it reads them once), so nothing the program sends leaves this machine.
/// </summary>
public static class WebApp
{
    public static Loopback Server { get; private set; } = null!;

    [ModuleInitializer]
    internal static void Init()
    {
        Server = Loopback.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("ZALLARIA_BASE_URL", Server.Url);
        Environment.SetEnvironmentVariable("ZALLARIA_RELAY_URL", "ws" + Server.Url.Substring(4));
    }
}

/// <summary>
/// The Bridge's local API built as Program.Main builds it: Program.ConfigureServices and
/// Program.ConfigureApi (private, reached by reflection) on localhost:7432. MVC cannot list the
/// Bridge assembly's types where WPF is absent, so its four controllers are handed to MVC as an
/// application part of their own in place of the assembly part.
/// </summary>
public sealed class BridgeApi : IAsyncDisposable
{
    private static readonly Type Program = typeof(PluginRegistry).Assembly.GetType("ZALLARIA.Bridge.Program")!;
    private readonly IHost _host;
    public HttpClient Http { get; } = new() { BaseAddress = new Uri("http://localhost:7432") };
    public IServiceProvider Services => _host.Services;

    private BridgeApi(IHost host) => _host = host;

    public static async Task<BridgeApi> StartAsync()
    {
        var host = Host.CreateDefaultBuilder()
            .ConfigureLogging(l => l.ClearProviders())
            .ConfigureWebHostDefaults(web =>
            {
                web.UseUrls("http://localhost:7432");
                web.Configure(app => Invoke("ConfigureApi", app));
            })
            .ConfigureServices(services =>
            {
                Invoke("ConfigureServices", services);
                var parts = (ApplicationPartManager)services.Last(d => d.ServiceType == typeof(ApplicationPartManager)).ImplementationInstance!;
                foreach (var part in parts.ApplicationParts.OfType<AssemblyPart>().Where(p => p.Assembly == Program.Assembly).ToList())
                    parts.ApplicationParts.Remove(part);
                parts.ApplicationParts.Add(new ControllerPart());
            })
            .Build();
        await host.StartAsync();
        return new BridgeApi(host);
    }

    public static object? Invoke(string method, params object?[] args) =>
        Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args);

    public T Get<T>() where T : notnull => _host.Services.GetRequiredService<T>();

    /// <summary>Pairs the Bridge through its own callback, as the browser would, and sends the token from then on.</summary>
    public async Task<HttpResponseMessage> PairAsync(string token = "tok-1", string email = "ana@example.com")
    {
        var state = Get<ConnectionService>().BuildConnectUrl().Split("state=")[1].Split('&')[0];
        var resp = await Http.GetAsync($"/pairing/callback?state={state}&token={token}&email={Uri.EscapeDataString(email)}");
        Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return resp;
    }

    public Task<HttpResponseMessage> PostJsonAsync(string path, object body) =>
        Http.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));

    public static async Task<JObject> ReadAsync(HttpResponseMessage resp) => JObject.Parse(await resp.Content.ReadAsStringAsync());

    public async ValueTask DisposeAsync()
    {
        await _host.StopAsync();
        _host.Dispose();
    }

    private sealed class ControllerPart : ApplicationPart, IApplicationPartTypeProvider
    {
        public override string Name => "Bridge controllers";
        public IEnumerable<TypeInfo> Types { get; } = new[]
        {
            typeof(ExecuteController), typeof(McpController), typeof(PairingController), typeof(PluginController)
        }.Select(t => t.GetTypeInfo()).ToArray();
    }
}
