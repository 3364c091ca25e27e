/*
 * Declares the three Navisworks plugins that make up the add-in, plus the status panel they show.
 * The command plugin toggles the dock pane. The event watcher starts and stops the Bridge
 * connection as the add-in loads and unloads. The dock pane plugin builds a status control that
 * follows BridgeConnection's status through its StatusChanged event. Each plugin class registers
 * the dependency resolver in its static constructor, so whichever class is loaded first installs
 * it. Log appends timestamped lines to a file in the temp folder and swallows its own errors.
 */
using System;
using System.Drawing;
using Color = System.Drawing.Color; // the Navisworks API names a Color too
using System.IO;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace ZALLARIA.NavisworksPlugin
{
    [Plugin("ZALLARIACommand", "ZALLARIA",
        DisplayName = "ZALLARIA",
        ToolTip = "Show or hide the ZALLARIA panel")]
    [AddInPlugin(AddInLocation.AddIn, CanToggle = true)]
    public class ZALLARIACommandPlugin : AddInPlugin
    {
        /// <summary>
        /// Matches the dock pane plugin below: its Plugin name ZALLARIANavisworks and developer id
        /// ZALLARIA joined by a dot.
        /// </summary>
        private const string DockPaneId = "ZALLARIANavisworks.ZALLARIA";

        static ZALLARIACommandPlugin()
        {
            DependencyResolver.Register();
        }

        public override int Execute(params string[] parameters)
        {
            try
            {
                var record = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin(DockPaneId) as DockPanePluginRecord;
                // If the pane plugin is not found, the command does nothing and still returns 0.
                if (record == null) return 0;

                // Loads the pane plugin on first use, flips its visibility, and brings the pane
                // forward only when it is now shown.
                var dock = record.LoadedPlugin ?? record.LoadPlugin();
                dock.Visible = !dock.Visible;
                if (dock.Visible) dock.ActivatePane();
            }
            catch (Exception ex)
            {
                ZALLARIANavisworksPlugin.Log("Command Execute failed", ex);
            }
            return 0;
        }
    }

    [Plugin("ZALLARIANavisworksWatcher", "ZALLARIA",
        DisplayName = "ZALLARIA Bridge Connection")]
    public class ZALLARIAEventWatcherPlugin : EventWatcherPlugin
    {
        static ZALLARIAEventWatcherPlugin()
        {
            DependencyResolver.Register();
        }

        public override void OnLoaded()
        {
            // Starting here brings the server up when the add-in loads, without waiting for the
            // pane to be opened.
            BridgeConnection.Start();
        }

        public override void OnUnloading()
        {
            BridgeConnection.Stop();
        }
    }

    [Plugin("ZALLARIANavisworks", "ZALLARIA",
        DisplayName = "ZALLARIA",
        Options = PluginOptions.None)]
    [DockPanePlugin(250, 80, FixedSize = true, AutoScroll = false)]
    public class ZALLARIANavisworksPlugin : DockPanePlugin
    {
        private ZALLARIAStatusControl _statusControl;

        static ZALLARIANavisworksPlugin()
        {
            DependencyResolver.Register();
        }

        public override System.Windows.Forms.Control CreateControlPane()
        {
            _statusControl = new ZALLARIAStatusControl();
            try
            {
                // Start returns at once if the watcher has already started the connection. The
                // pane then shows the current status and subscribes for later changes.
                BridgeConnection.Start();
                _statusControl.SetStatus(BridgeConnection.StatusText, BridgeConnection.StatusColor);
                BridgeConnection.StatusChanged += OnStatusChanged;
            }
            catch (Exception ex)
            {
                Log("CreateControlPane failed", ex);
                try { _statusControl.SetStatus("Error (see log)", Color.Red); } catch { }
            }
            return _statusControl;
        }

        public override void DestroyControlPane(System.Windows.Forms.Control pane)
        {
            // Unsubscribing stops BridgeConnection from calling into a pane that no longer exists.
            try { BridgeConnection.StatusChanged -= OnStatusChanged; } catch { }
            _statusControl = null;
        }

        private void OnStatusChanged()
        {
            // Copying the field to a local keeps a concurrent DestroyControlPane from nulling it
            // between the check and the call.
            var control = _statusControl;
            if (control == null) return;
            try { control.SetStatus(BridgeConnection.StatusText, BridgeConnection.StatusColor); } catch { }
        }

        internal static void Log(string message, Exception ex = null)
        {
            try
            {
                string logPath = Path.Combine(Path.GetTempPath(), "zallaria_navisworks.log");
                // Each entry is the local time in round-trip ISO 8601 form, two spaces and the
                // message, followed on later lines by the exception text when one is given.
                File.AppendAllText(logPath, $"{DateTime.Now:o}  {message}{(ex == null ? "" : Environment.NewLine + ex)}{Environment.NewLine}");
            }
            catch { }
        }
    }

    public class ZALLARIAStatusControl : UserControl
    {
        private readonly Label _titleLabel;
        private readonly Label _statusLabel;
        private readonly Panel _statusDot;

        public ZALLARIAStatusControl()
        {
            // The fixed pixel positions fit the 250 by 80 pane declared on the dock pane plugin:
            // the title at the top, and 30 pixels lower a 10-pixel dot with the status text beside
            // it.
            BackColor = Color.FromArgb(30, 30, 30);
            Dock = DockStyle.Fill;

            _titleLabel = new Label
            {
                Text = "ZALLARIA Bridge",
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 11, FontStyle.Bold),
                Location = new Point(12, 10),
                AutoSize = true
            };

            _statusDot = new Panel
            {
                Size = new Size(10, 10),
                Location = new Point(12, 40),
                BackColor = Color.Gray
            };

            _statusLabel = new Label
            {
                Text = "Initializing...",
                ForeColor = Color.LightGray,
                Font = new Font("Segoe UI", 9),
                Location = new Point(28, 37),
                AutoSize = true
            };

            Controls.Add(_titleLabel);
            Controls.Add(_statusDot);
            Controls.Add(_statusLabel);
        }

        public void SetStatus(string text, Color color)
        {
            // Status changes can arrive from background threads, so the call is re-entered on the
            // control's own thread with a blocking Invoke.
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(() => SetStatus(text, color)));
                return;
            }
            _statusLabel.Text = text;
            _statusDot.BackColor = color;
        }
    }
}
