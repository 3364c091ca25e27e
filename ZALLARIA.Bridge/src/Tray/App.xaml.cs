/*
 * Runs the WPF tray side of the bridge. On startup it registers auto-start, installs the Revit and
 * Navisworks plugins on a worker thread, and resolves shared services from the container. It then
 * builds the tray menu, listens for update readiness and refreshes the menu status every 2
 * seconds. Closing the main window only hides it. The app exits only through ShutdownInternal,
 * which runs on Quit or after the updater launches; it disposes the tunnel and relay clients and
 * then stops the application.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Hardcodet.Wpf.TaskbarNotification;
using ZALLARIA.Bridge.Installer;
using ZALLARIA.Bridge.Services;
using ZALLARIA.Bridge.UI;
using Microsoft.Extensions.DependencyInjection;

namespace ZALLARIA.Bridge.Tray;

public partial class App : Application
{
    /// <summary>
    /// This is the container built in Program, so services resolved here are the same singletons
    /// the web host uses.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly bool _startMinimized;
    private TaskbarIcon? _trayIcon;
    private MainWindow? _mainWindow;
    private System.Windows.Threading.DispatcherTimer? _statusTimer;
    /// <summary>
    /// Only ShutdownInternal sets this. MainWindow_Closing reads it to tell a real exit from the
    /// user closing the window.
    /// </summary>
    private bool _isQuitting;
    private ConnectionService? _connection;
    private PluginRegistry? _registry;
    private UpdateService? _updateService;
    private MenuItem? _accountItem;
    private MenuItem? _pluginItem;
    private MenuItem? _updateItem;

    public App(IServiceProvider services, bool startMinimized)
    {
        _services = services;
        _startMinimized = startMinimized;
    }

    /// <summary>
    /// The order matters: BuildTrayMenu must run before OnUpdateReady and UpdateTrayStatus, because
    /// both use the menu item fields with the null-forgiving operator.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Register auto-start on Windows login
        PluginInstallerService.RegisterAutoStart();

        // Install Revit and Navisworks plugins silently in the background
        _ = Task.Run(() =>
        {
            // Separate try blocks let the Navisworks install run even if the Revit install throws.
            try { PluginInstallerService.InstallRevitPlugin(); }
            catch { /* Silent - tray shows the status */ }
            try { PluginInstallerService.InstallNavisworksPlugin(); }
            catch { /* Silent - tray shows the status */ }
        });

        _connection = _services.GetRequiredService<ConnectionService>();
        _registry = _services.GetRequiredService<PluginRegistry>();
        _updateService = _services.GetRequiredService<UpdateService>();

        // Find the tray icon from XAML resources
        _trayIcon = (TaskbarIcon)FindResource("ZALLARIATrayIcon");
        // Double-clicking the icon opens the window, or restores it if it is hidden.
        _trayIcon.TrayMouseDoubleClick += (s, ev) => ShowMainWindow();
        BuildTrayMenu();

        // The check began in Main before the tray existed, so an update may already be ready: its
        // event was missed, and UpdateReady says so.
        _updateService.UpdateReadyChanged += OnUpdateReady;
        // If the update becomes ready between the subscription and this check, OnUpdateReady runs
        // twice. That only sets the same header again and shows the balloon a second time.
        if (_updateService.UpdateReady) OnUpdateReady();

        // Status refresh timer (every 2s)
        _statusTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        // A DispatcherTimer ticks on the UI thread, so UpdateTrayStatus can set menu headers
        // directly.
        _statusTimer.Tick += (s, ev) => UpdateTrayStatus();
        _statusTimer.Start();

        // Refreshing now means the menu does not show the "…" placeholders until the first tick.
        UpdateTrayStatus();

        // Show main window on startup unless launched in the background
        if (!_startMinimized)
            ShowMainWindow();
    }

    private void BuildTrayMenu()
    {
        var menu = new ContextMenu();

        var openItem = new MenuItem { Header = "Open ZALLARIA Bridge" };
        openItem.Click += (s, e) => ShowMainWindow();

        // These two items are disabled because they only show status and are not clickable
        // actions.
        _accountItem = new MenuItem { Header = "Account: …", IsEnabled = false };
        _pluginItem = new MenuItem { Header = "Plugins: …", IsEnabled = false };

        // This item stays hidden until OnUpdateReady makes it visible.
        _updateItem = new MenuItem { Header = "Restart & update", Visibility = Visibility.Collapsed };
        _updateItem.Click += (s, e) => ApplyUpdate();

        var quitItem = new MenuItem { Header = "Quit ZALLARIA Bridge" };
        quitItem.Click += (s, e) => QuitApp();

        menu.Items.Add(openItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(_accountItem);
        menu.Items.Add(_pluginItem);
        menu.Items.Add(_updateItem);
        menu.Items.Add(new Separator());
        menu.Items.Add(quitItem);

        _trayIcon!.ContextMenu = menu;
    }

    /// <summary>
    /// Builds the headers from ConnectionService and the registry's "revit" and "navisworks"
    /// entries. For example, a connection with no email gives "Account: connected" with nothing
    /// appended.
    /// </summary>
    private void UpdateTrayStatus()
    {
        var connection = _connection!;
        var registry = _registry!;

        var account = connection.IsConnected
            ? "Account: connected" + (string.IsNullOrEmpty(connection.UserEmail) ? "" : $" ({connection.UserEmail})")
            : "Account: not connected";
        _accountItem!.Header = account;

        bool revitConnected = registry.IsConnected("revit");
        bool navisConnected = registry.IsConnected("navisworks");
        _pluginItem!.Header = $"Revit: {(revitConnected ? "connected" : "not connected")}   Navisworks: {(navisConnected ? "connected" : "not connected")}";

        // Update tooltip
        if (_trayIcon != null)
        {
            _trayIcon.ToolTipText = $"ZALLARIA Bridge: {(connection.IsConnected ? "Connected" : "Not connected")}";
        }
    }

    /// <summary>
    /// Creates the window once and reuses it afterwards. Show, then un-minimize, then Activate
    /// brings a hidden or minimized window to the front.
    /// </summary>
    private void ShowMainWindow()
    {
        if (_mainWindow == null)
        {
            _mainWindow = new MainWindow(_connection!, _registry!);
            _mainWindow.Closing += MainWindow_Closing;
        }
        _mainWindow.Show();
        if (_mainWindow.WindowState == WindowState.Minimized)
            _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Activate();
    }

    /// <summary>
    /// Cancelling and hiding keeps the single MainWindow instance alive. Without this, a closed
    /// window could not be shown again by ShowMainWindow.
    /// </summary>
    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Allow full app exit when _isQuitting is true
        if (_isQuitting) return;
        e.Cancel = true;
        _mainWindow?.Hide();
    }

    private void QuitApp()
    {
        ShutdownInternal();
    }

    private void OnUpdateReady()
    {
        // Invoke runs the body on the UI thread, whichever thread raised the event, because the
        // menu item and tray icon are UI objects.
        Dispatcher.Invoke(() =>
        {
            _updateItem!.Header = $"Restart & update to v{_updateService!.AvailableVersion}";
            _updateItem!.Visibility = Visibility.Visible;
            _trayIcon?.ShowBalloonTip(
                "ZALLARIA Bridge update ready",
                $"Version {_updateService.AvailableVersion} is ready. Right-click the tray icon and choose \"Restart & update\".",
                BalloonIcon.Info);
        });
    }

    private void ApplyUpdate()
    {
        // If the updater does not start, the app keeps running and asks for a manual install. It
        // shuts down only once the updater has launched.
        if (!_updateService!.LaunchUpdater())
        {
            MessageBox.Show(
                "The update could not be started. Please download the latest ZALLARIA Bridge installer manually.",
                "ZALLARIA Bridge", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ShutdownInternal();
    }

    /// <summary>
    /// _isQuitting is set first so that MainWindow_Closing lets the window close during shutdown
    /// instead of hiding it. Each Dispose has its own try block so that one failure does not skip
    /// the other.
    /// </summary>
    private void ShutdownInternal()
    {
        _isQuitting = true;
        _statusTimer?.Stop();
        try { _services.GetRequiredService<TunnelService>().Dispose(); } catch { }
        try { _services.GetRequiredService<RelayClient>().Dispose(); } catch { }
        _trayIcon?.Dispose();
        Shutdown();
    }
}
