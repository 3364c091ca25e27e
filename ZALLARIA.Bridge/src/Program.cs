using System;
using System.IO;
using System.Threading;
using System.Windows;
using ZALLARIA.Bridge.Installer;
using ZALLARIA.Bridge.Middleware;
using ZALLARIA.Bridge.Services;
using ZALLARIA.Bridge.Tray;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ZALLARIA.Bridge;

/// <summary>
/// Hosts the local web API on a background thread and the WPF tray on the STA main thread, which
/// blocks until the app shuts down.
/// </summary>
internal class Program
{
    public const int BridgePort = 7432;

    /// <summary>
    /// WPF needs the main thread to be single-threaded apartment; without this attribute App.Run
    /// throws.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // ---- Silent install CLI -------------------------------------------
        // Runs headless, does NOT start the tray or acquire the single-instance
        // lock. Usage:
        //   CylaTix.exe --install-revit --install-navisworks --register-autostart
        if (TryHandleInstallCli(args, out var exitCode))
        {
            // Exit here so a silent install never reaches the mutex, the tunnel or the tray.
            Environment.Exit(exitCode);
            return;
        }

        // Single-instance check
        using var mutex = new Mutex(true, "CylaTix", out bool isNew);
        // Another process already holds the named mutex, so this one shows a notice and quits
        // without binding the port.
        if (!isNew)
        {
            MessageBox.Show("ZALLARIA Bridge is already running.", "ZALLARIA Bridge",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The API listens only on localhost at BridgePort; a second instance would fail to bind,
        // which the mutex check above prevents.
        var host = Host.CreateDefaultBuilder(args)
            .ConfigureWebHostDefaults(web =>
            {
                web.UseUrls($"http://localhost:{BridgePort}");
                web.Configure(ConfigureApi);
            })
            .ConfigureServices(ConfigureServices)
            .Build();

        // Run Kestrel on a background thread
        var apiThread = new Thread(() => host.Run()) { IsBackground = true };
        // host.Run blocks, so it gets its own thread; IsBackground lets the process end when the
        // WPF loop returns even if Kestrel is still running.
        apiThread.Start();

        // Start tunnel
        var tunnel = host.Services.GetRequiredService<TunnelService>();
        // Fire-and-forget: the tray starts without waiting for the tunnel, and any failure stays
        // inside the discarded task.
        _ = tunnel.StartAsync(CancellationToken.None);

        // Start cloud relay client
        var relay = host.Services.GetRequiredService<RelayClient>();
        _ = relay.StartAsync(CancellationToken.None);

        // Detect when plugins close unexpectedly
        var liveness = host.Services.GetRequiredService<PluginLivenessMonitor>();
        liveness.Start();

        // Check for an app update once the bridge has started. When an
        // update is ready, UpdateService raises an event so the tray menu
        // can offer a "Restart & update" action.
        var updates = host.Services.GetRequiredService<UpdateService>();
        // Not awaited, so a slow or failing update check never delays the tray.
        _ = updates.CheckAndPrepareUpdateAsync();

        // Start minimized to the tray when launched with --background.
        bool startMinimized = Array.Exists(args, a =>
            string.Equals(a, "--background", StringComparison.OrdinalIgnoreCase));

        // Run WPF tray app on the STA UI thread (blocks until exit)
        var app = new App(host.Services, startMinimized);
        app.InitializeComponent();
        // Blocks until Shutdown is called from the tray; the using on the mutex releases it only
        // after this returns.
        app.Run();
    }

    /// <summary>
    /// Handles silent installation commands. Returns true when at least one
    /// install flag was recognised (in which case the UI/tray is skipped).
    /// </summary>
    private static bool TryHandleInstallCli(string[] args, out int exitCode)
    {
        // Stays 0 when every requested step succeeds; 2 when an installer reports "No …", 1 on an
        // exception.
        exitCode = 0;

        bool installRevit = false;
        bool installNavis = false;
        bool autostart = false;
        string? logPath = null;

        // Writes only when --log= was given; logging errors are swallowed so they never change the
        // exit code.
        void Log(string line)
        {
            try
            {
                if (!string.IsNullOrEmpty(logPath))
                    File.AppendAllText(logPath, line + Environment.NewLine);
            }
            catch { /* best effort */ }
        }

        foreach (var arg in args)
        {
            // Flags match case-insensitively; unknown arguments are ignored, and when --log=
            // appears twice the last one wins.
            switch (arg.ToLowerInvariant())
            {
                case "--install-revit": installRevit = true; break;
                case "--install-navisworks": installNavis = true; break;
                case "--register-autostart": autostart = true; break;
                default:
                    if (arg.StartsWith("--log=", StringComparison.OrdinalIgnoreCase))
                        logPath = arg.Substring("--log=".Length).Trim('"');
                    break;
            }
        }

        bool any = installRevit || installNavis || autostart;
        // With no install flag, including a lone --log=, startup continues to the normal tray app.
        if (!any) return false;

        try
        {
            if (installRevit)
            {
                var res = PluginInstallerService.InstallRevitPlugin();
                Log("Revit: " + res);
                // A result starting with "No " counts as a soft failure; a later step can still
                // run but exit code 2 remains unless an exception sets 1.
                if (res.StartsWith("No ", StringComparison.OrdinalIgnoreCase)) exitCode = 2;
            }

            if (installNavis)
            {
                var res = PluginInstallerService.InstallNavisworksPlugin();
                Log("Navisworks: " + res);
                if (res.StartsWith("No ", StringComparison.OrdinalIgnoreCase)) exitCode = 2;
            }

            if (autostart)
            {
                PluginInstallerService.RegisterAutoStart();
                // MarkInstalled runs only after RegisterAutoStart returns without throwing.
                PluginInstallerService.MarkInstalled();
                Log("Autostart: registered.");
            }
        }
        catch (Exception ex)
        {
            Log("ERROR: " + ex.Message);
            exitCode = 1;
        }

        return true;
    }

    /// <summary>
    /// All services are singletons so the tray and the API controllers share one state.
    /// </summary>
    static void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<PluginRegistry>();
        services.AddSingleton<AuthService>();
        services.AddSingleton<TunnelService>();
        services.AddSingleton<RelayClient>();
        services.AddSingleton<ConnectionService>();
        services.AddSingleton<ZALLARIAApiClient>();
        services.AddSingleton<PluginLivenessMonitor>();
        services.AddSingleton<UpdateService>();
        services.AddHttpClient();
        services.AddControllers().AddNewtonsoftJson();
    }

    static void ConfigureApi(IApplicationBuilder app)
    {
        // AuthMiddleware sits between routing and endpoints, so it runs on every mapped controller
        // request.
        app.UseRouting();
        app.UseMiddleware<AuthMiddleware>();
        app.UseEndpoints(e => e.MapControllers());
    }
}
