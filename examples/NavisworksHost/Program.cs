using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace NavisworksHost
{
    /// <summary>
    /// Does Navisworks' part for the plug-in on the stand-in API: opens the model file given as the
    /// argument (default: the sample beside the exe), loads the event-watcher plug-in, shows the dock
    /// pane beside a ZALLARIA button that runs the add-in command, and unloads the watcher on close.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var doc = new Document();
            doc.OpenFile(args.Length > 0 ? args[0] : Path.Combine(baseDir, "sample-model.json"));
            Autodesk.Navisworks.Api.Application.ActiveDocument = doc;

            Assembly.LoadFrom(Path.Combine(baseDir, "ZALLARIA.NavisworksPlugin.dll"));
            var plugins = Autodesk.Navisworks.Api.Application.Plugins;
            var watcher = (EventWatcherPlugin)plugins.FindPlugin("ZALLARIANavisworksWatcher.ZALLARIA").LoadPlugin();
            watcher.OnLoaded();

            var dockRecord = (DockPanePluginRecord)plugins.FindPlugin("ZALLARIANavisworks.ZALLARIA");
            var dock = dockRecord.LoadPlugin();
            dock.Visible = true;
            var size = dock.GetType().GetCustomAttribute<DockPanePluginAttribute>();
            var paneHost = new Panel { Dock = DockStyle.Right, Width = size.PreferredWidth };
            paneHost.Controls.Add(dock.Pane);

            var button = new Button { Text = "ZALLARIA", Dock = DockStyle.Top, Height = 32 };
            button.Click += (s, e) => ((AddInPlugin)plugins.FindPlugin("ZALLARIACommand.ZALLARIA").LoadPlugin()).Execute();
            var scene = new Label
            {
                Text = $"{doc.Title}\n{doc.FileName}\n{doc.Models.Count} model(s), units {doc.Units}",
                Dock = DockStyle.Fill,
                Padding = new Padding(8)
            };

            var form = new Form { Text = "Navisworks host - " + doc.Title, ClientSize = new Size(640, 240) };
            form.Controls.Add(scene);
            form.Controls.Add(paneHost);
            form.Controls.Add(button);
            form.FormClosed += (s, e) => watcher.OnUnloading();
            Console.WriteLine($"Opened {doc.FileName}; plug-in loaded, server on localhost:7434. Close the window to quit.");
            System.Windows.Forms.Application.Run(form);
        }
    }
}
