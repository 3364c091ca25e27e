/*
 * Shows account, tunnel, Revit and Navisworks status and the actions for each. Refresh reads
 * ConnectionService, PluginRegistry, AutodeskApps and PluginInstallerService again every 2 seconds
 * on its own timer, and also right after the user acts. RefreshApp turns three flags per
 * application into a dot colour, a status text and button states. The click handlers open the
 * connect URL, disconnect, install plugins or launch the applications, and they report failures in
 * message boxes.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using ZALLARIA.Bridge.Installer;
using ZALLARIA.Bridge.Services;

namespace ZALLARIA.Bridge.UI;

public partial class MainWindow : Window
{
    private readonly ConnectionService _connection;
    private readonly PluginRegistry _registry;
    /// <summary>
    /// Started in the constructor and not stopped in this class, so Refresh keeps running while App
    /// has the window hidden.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer;

    /// <summary>
    /// Green means connected or online, Gray means absent or offline, and Amber means the plugin is
    /// installed but not running.
    /// </summary>
    private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A));
    private static readonly Brush Gray = new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF));
    private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(0xD9, 0x77, 0x06));

    public MainWindow(ConnectionService connection, PluginRegistry registry)
    {
        // InitializeComponent runs first so the named XAML elements exist before the first Refresh
        // uses them.
        InitializeComponent();
        _connection = connection;
        _registry = registry;

        _timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        _timer.Tick += (s, e) => Refresh();
        _timer.Start();

        Refresh();
    }

    private void Refresh()
    {
        // Account row
        if (_connection.IsConnected)
        {
            AccountDot.Fill = Green;
            AccountStatusText.Text = string.IsNullOrEmpty(_connection.UserEmail)
                ? "Connected"
                : "Connected as " + _connection.UserEmail;
            ConnectButton.Visibility = Visibility.Collapsed;
            DisconnectButton.Visibility = Visibility.Visible;
        }
        else
        {
            AccountDot.Fill = Gray;
            AccountStatusText.Text = "Not connected";
            ConnectButton.Visibility = Visibility.Visible;
            DisconnectButton.Visibility = Visibility.Collapsed;
        }

        // Tunnel row: the bridge is online while logged in
        bool tunnelOnline = _connection.IsConnected;
        TunnelDot.Fill = tunnelOnline ? Green : Gray;
        TunnelStatusText.Text = tunnelOnline ? "Online" : "Offline";

        // Revit row
        RefreshApp(
            AutodeskApps.IsRevitInstalled(),
            PluginInstallerService.IsRevitPluginInstalled(),
            _registry.IsConnected("revit"),
            RevitDot, RevitStatusText, RevitInstallButton, RevitOpenButton,
            "Revit");

        // Navisworks row
        RefreshApp(
            AutodeskApps.IsNavisworksInstalled(),
            PluginInstallerService.IsNavisworksPluginInstalled(),
            _registry.IsConnected("navisworks"),
            NavisDot, NavisStatusText, NavisInstallButton, NavisOpenButton,
            "Navisworks");
    }

    /// <summary>
    /// Precedence is: application missing, then plugin connected, then plugin installed, then not
    /// installed. For example, installed=true, pluginInstalled=true and connected=false gives Amber
    /// "Plugin installed, not running" with the install button hidden. Connected wins even when
    /// pluginInstalled is false.
    /// </summary>
    private void RefreshApp(
        bool installed,
        bool pluginInstalled,
        bool connected,
        System.Windows.Shapes.Ellipse dot,
        System.Windows.Controls.TextBlock statusText,
        System.Windows.Controls.Button installBtn,
        System.Windows.Controls.Button openBtn,
        string appName)
    {
        // When the application is missing, the plugin flags are ignored: the install button is
        // hidden and Open is disabled.
        if (!installed)
        {
            dot.Fill = Gray;
            statusText.Text = $"{appName} not installed";
            installBtn.Visibility = Visibility.Collapsed;
            openBtn.IsEnabled = false;
            return;
        }

        // Open is enabled in all three remaining states.
        openBtn.IsEnabled = true;

        if (connected)
        {
            dot.Fill = Green;
            statusText.Text = "Plugin connected";
            installBtn.Visibility = Visibility.Collapsed;
        }
        else if (pluginInstalled)
        {
            dot.Fill = Amber;
            statusText.Text = "Plugin installed, not running";
            installBtn.Visibility = Visibility.Collapsed;
        }
        else
        {
            dot.Fill = Gray;
            statusText.Text = "Plugin not installed";
            installBtn.Visibility = Visibility.Visible;
        }
    }

    // ---- Click handlers -----------------------------------------------

    private void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the URL to the shell, so the default browser opens it. Any
            // resulting connection shows up on a later Refresh tick.
            var url = _connection.BuildConnectUrl();
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Could not open the browser: " + ex.Message,
                "ZALLARIA Bridge", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void DisconnectButton_Click(object sender, RoutedEventArgs e)
    {
        // Refreshing right away updates the rows now instead of within 2 seconds.
        _connection.Disconnect();
        Refresh();
    }

    private void RevitInstall_Click(object sender, RoutedEventArgs e)
    {
        InstallPlugin("Revit", PluginInstallerService.InstallRevitPlugin);
    }

    private void NavisInstall_Click(object sender, RoutedEventArgs e)
    {
        InstallPlugin("Navisworks", PluginInstallerService.InstallNavisworksPlugin);
    }

    /// <summary>
    /// The installer's returned string is shown as information and an exception as an error. In
    /// both cases the buttons are then refreshed from the disk state.
    /// </summary>
    private void InstallPlugin(string name, Func<string> install)
    {
        try
        {
            var result = install();
            MessageBox.Show(this, result, "ZALLARIA Bridge",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Failed to install " + name + " plugin: " + ex.Message,
                "ZALLARIA Bridge", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        Refresh();
    }

    private void RevitOpen_Click(object sender, RoutedEventArgs e)
    {
        // A false return from the launch call is shown to the user as a warning.
        if (!AutodeskApps.LaunchRevit())
        {
            MessageBox.Show(this, "Could not launch Revit.", "ZALLARIA Bridge",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void NavisOpen_Click(object sender, RoutedEventArgs e)
    {
        if (!AutodeskApps.LaunchNavisworks())
        {
            MessageBox.Show(this, "Could not launch Navisworks.", "ZALLARIA Bridge",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
