/*
 * Revit add-in entry point that wires the plugin together at startup. It installs an assembly
 * resolver, builds the RequestDispatcher, starts PluginHttpServer on a port derived from the Revit
 * version year, adds a ribbon button, subscribes to view and document events, and registers the
 * bound port with a local Bridge on port 7432. Each view activation then posts the document title
 * and project id to the Bridge, and closing that document posts nulls. OnShutdown detaches the
 * handlers, asks the Bridge to drop the registration and stops the server. Bridge calls run
 * without being awaited and swallow their errors.
 */
using System;
using System.IO;
using System.Reflection;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using ZALLARIA.RevitPlugin.Server;
using System.Windows.Media.Imaging;

namespace ZALLARIA.RevitPlugin
{
    public class ZALLARIAApplication : IExternalApplication
    {
        private PluginHttpServer _server;
        private RequestDispatcher _dispatcher;
        private UIControlledApplication _uiApp;
        /// <summary>
        /// Holds the ProjectInformation UniqueId last reported, so a closing document clears the
        /// Bridge's model only when it is the one reported.
        /// </summary>
        private string _lastModelGuid;

        /// <summary>
        /// Base of the plugin port; the year offset is added on top of it.
        /// </summary>
        public const int PluginPort = 7433;
        public const int BridgePort = 7432;

        public Autodesk.Revit.UI.Result OnStartup(UIControlledApplication app)
        {
            try
            {
                // Resolve dependencies through the executing assembly's directory,
                // which always reflects where our DLLs live.
                AppDomain.CurrentDomain.AssemblyResolve += ResolvePluginDependency;

                // Created before the server, which needs it to dispatch requests. Its constructor
                // creates the ExternalEvent, which works here during OnStartup.
                _dispatcher = new RequestDispatcher();

                // Pick a per-Revit-year port BEFORE starting the server (the server may
                // shift up further on collision).
                int.TryParse(GetRevitVersionYear(), out var year);
                if (year == 0) year = 2020;
                int preferredPort = PluginPort + Math.Max(0, year - 2020);
                _server = new PluginHttpServer(preferredPort, _dispatcher);
                // Start throws if no port in its ten-port range is free. The catch below then
                // shows a dialog and startup returns Failed.
                _server.Start();

                SetupRibbon(app);

                // Stored so OnShutdown can detach these same handlers.
                _uiApp = app;
                app.ViewActivated += OnViewActivated;
                app.ControlledApplication.DocumentClosing += OnDocumentClosing;

                // The returned task is not awaited, so startup completes while registration
                // retries in the background. It runs after Start because the payload reads
                // _server.Port.
                RegisterWithBridge();

                return Autodesk.Revit.UI.Result.Succeeded;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("ZALLARIA", "Failed to start ZALLARIA Bridge plugin: " + ex.Message);
                return Autodesk.Revit.UI.Result.Failed;
            }
        }

        public Autodesk.Revit.UI.Result OnShutdown(UIControlledApplication app)
        {
            try
            {
                // _uiApp is still null if startup failed before subscribing, and then there is
                // nothing to detach.
                if (_uiApp != null)
                {
                    _uiApp.ViewActivated -= OnViewActivated;
                    _uiApp.ControlledApplication.DocumentClosing -= OnDocumentClosing;
                }
                // The unregister request is started without waiting and the server stops right
                // after. Errors here are ignored, and shutdown reports Succeeded in every case.
                UnregisterFromBridge();
                _server?.Stop();
            }
            catch { }
            return Autodesk.Revit.UI.Result.Succeeded;
        }

        /// <summary>
        /// Fallback dependency resolver. We probe our own install directory so
        /// the plugin's dependencies are loaded even if Revit's environment
        /// got in the way.
        /// </summary>
        private static Assembly ResolvePluginDependency(object sender, ResolveEventArgs args)
        {
            try
            {
                // Only a DLL in this assembly's folder whose file name matches the requested
                // simple name is loaded; version and culture are ignored. Returning null leaves
                // resolution to other handlers.
                string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(pluginDir)) return null;

                var asmName = new AssemblyName(args.Name);
                string path = Path.Combine(pluginDir, asmName.Name + ".dll");
                if (File.Exists(path)) return Assembly.LoadFrom(path);
            }
            catch
            {
                // Resolver must never throw.
            }
            return null;
        }

        private void OnViewActivated(object sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs e)
        {
            try
            {
                var doc = e.Document;
                if (doc == null) return;

                string title = doc.Title;
                // Every activation is reported, including switching between views of one document.
                // guid is "" when ProjectInformation is null.
                string guid = doc.ProjectInformation?.UniqueId ?? "";

                _lastModelGuid = guid;
                // Not awaited, so the event handler returns at once and the POST finishes later.
                SendActiveModelToBridge(title, guid);
            }
            catch { }
        }

        private void OnDocumentClosing(object sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs e)
        {
            try
            {
                string closingGuid = e.Document?.ProjectInformation?.UniqueId;
                // Closing a different document, or one without a UniqueId, leaves the reported
                // model unchanged.
                if (!string.IsNullOrEmpty(closingGuid) && closingGuid == _lastModelGuid)
                {
                    _lastModelGuid = null;
                    // Posts null name and guid along with the port.
                    SendActiveModelToBridge(null, null);
                }
            }
            catch { }
        }

        private async Task SendActiveModelToBridge(string name, string guid)
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(5);
                // port is the bound server port, or 0 if the server was never created.
                var payload = new { name, guid, port = _server?.Port ?? 0 };
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                _ = await client.PostAsync($"http://localhost:{BridgePort}/plugins/active-model", content);
            }
            catch { }
        }

        private void SetupRibbon(UIControlledApplication app)
        {
            var panel = app.CreateRibbonPanel("ZALLARIA");

            // Revit loads the command from this assembly path by full class name, so
            // OpenZALLARIACommand must live in this assembly.
            var buttonData = new PushButtonData(
                "ZALLARIABridge", "ZALLARIA\nBridge",
                Assembly.GetExecutingAssembly().Location,
                typeof(OpenZALLARIACommand).FullName);
            buttonData.ToolTip = "Open the ZALLARIA dashboard in your browser";

            try
            {
                // Icon failures are swallowed so the button is still added, just without an image.
                LoadRibbonIcon(buttonData);
            }
            catch { }

            panel.AddItem(buttonData);
        }

        private static void LoadRibbonIcon(PushButtonData buttonData)
        {
            var asm = Assembly.GetExecutingAssembly();
            // The name must match the embedded resource's manifest name exactly. On a mismatch the
            // stream is null and no image is set.
            using var stream = asm.GetManifestResourceStream("ZALLARIA.RevitPlugin.Resources.zallaria-icon.png");
            if (stream != null)
            {
                // OnLoad decodes the whole image at once, so the stream can be disposed when the
                // method returns. The first frame serves as both the large and the small image.
                var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                var icon = decoder.Frames[0];
                buttonData.LargeImage = icon;
                buttonData.Image = icon;
            }
        }

        private async Task RegisterWithBridge()
        {
            // There are up to 10 attempts, each with a 5-second timeout and a 2-second pause after
            // a failure. Giving up therefore takes about 20 to 70 seconds.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    using var client = new HttpClient();
                    client.Timeout = TimeSpan.FromSeconds(5);
                    var payload = new
                    {
                        name = "revit",
                        port = _server.Port,
                        version = GetRevitVersionYear(),
                        plugin_version = "1.0.0"
                    };
                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(
                        $"http://localhost:{BridgePort}/plugins/register", content);
                    // A non-success status is treated like an exception and falls through to the
                    // delay.
                    if (response.IsSuccessStatusCode)
                    {
                        System.Console.WriteLine("[ZALLARIA] Registered with Bridge successfully");
                        return;
                    }
                }
                catch { }
                // The Bridge may be down or still starting (an error status): wait before retrying.
                await Task.Delay(2000);
            }
            System.Console.WriteLine("[ZALLARIA] Could not register with Bridge — Bridge may not be running");
        }

        private async Task UnregisterFromBridge()
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(3);
                // Removes the registration under "revit", the same name sent in the registration
                // payload.
                await client.DeleteAsync($"http://localhost:{BridgePort}/plugins/register/revit");
            }
            catch { }
        }

        /// <summary>
        /// Returns the release year for the running Revit, derived from the major
        /// version of the Revit API assembly.
        /// </summary>
        private string GetRevitVersionYear()
        {
            var v = typeof(Autodesk.Revit.ApplicationServices.Application).Assembly.GetName().Version;
            // For example, a major version of 24 gives "2024". The result feeds both the port
            // offset and the registration payload.
            return (v.Major + 2000).ToString();
        }
    }

    /// <summary>
    /// The command only launches a URL and opens no transaction.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class OpenZALLARIACommand : IExternalCommand
    {
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, Autodesk.Revit.DB.ElementSet elements)
        {
            // UseShellExecute hands the URL in ZallariaUrls.Home to the shell, which opens it with
            // the default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = ZALLARIA.Shared.ZallariaUrls.Home,
                UseShellExecute = true
            });
            return Autodesk.Revit.UI.Result.Succeeded;
        }
    }
}
