/*
 * Runs the plugin's local HTTP server on port 7434 and announces it to a Bridge process listening
 * on port 7432. It also keeps a status text and colour for the dock pane to show. Start builds and
 * starts the server once, then launches registration in the background, which posts a JSON
 * description of the plugin until the Bridge answers with success. Stop sends an unregister
 * request, stops the server and clears the started flag so that a later Start can run again. Every
 * status change goes through SetStatus, which raises StatusChanged.
 */
using System;
using System.Drawing;
using Color = System.Drawing.Color; // the Navisworks API names a Color too
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Newtonsoft.Json;
using ZALLARIA.NavisworksPlugin.Server;

namespace ZALLARIA.NavisworksPlugin
{
    internal static class BridgeConnection
    {
        public const int PluginPort = 7434;
        public const int BridgePort = 7432;

        private static readonly object Gate = new object();
        private static NavisworksHttpServer _server;
        private static bool _started;

        public static string StatusText { get; private set; } = "Initializing...";
        public static Color StatusColor { get; private set; } = Color.Gray;
        public static event Action StatusChanged;

        public static void Start()
        {
            lock (Gate)
            {
                // The flag is claimed inside the lock because both the event watcher and the dock
                // pane call Start; only the first call builds the server, and later callers return
                // at once.
                if (_started) return;
                _started = true;
            }

            try
            {
                _server = new NavisworksHttpServer(PluginPort);
                _server.Start();

                SetStatus("Waiting for Bridge...", Color.Orange);
                // Not awaited, so Start returns while registration attempts are still pending.
                RegisterWithBridgeAsync();
            }
            catch (Exception ex)
            {
                ZALLARIANavisworksPlugin.Log("BridgeConnection.Start failed", ex);
                SetStatus("Error (see log)", Color.Red);
                // Clearing the flag after a failure lets a later Start, such as the one the dock
                // pane makes, try again.
                lock (Gate) _started = false;
            }
        }

        public static void Stop()
        {
            try { UnregisterFromBridgeAsync(); } catch { }
            try { _server?.Stop(); } catch { }
            _server = null;

            lock (Gate) _started = false;
        }

        private static void SetStatus(string text, Color color)
        {
            StatusText = text;
            StatusColor = color;
            // A throwing subscriber is swallowed so that a broken pane cannot stop registration.
            // After an await this can run on a background thread, and the status control marshals
            // the update to its own thread.
            try { StatusChanged?.Invoke(); } catch { }
        }

        private static async void RegisterWithBridgeAsync()
        {
            try
            {
                // There are at most ten attempts with a 2-second pause after each one that fails.
                // Each request may also take up to its 5-second timeout, so the loop gives up
                // after about 20 to 70 seconds.
                for (int i = 0; i < 10; i++)
                {
                    try
                    {
                        using (var client = new HttpClient())
                        {
                            client.Timeout = TimeSpan.FromSeconds(5);
                            var payload = JsonConvert.SerializeObject(new
                            {
                                name = "navisworks",
                                port = PluginPort,
                                version = GetNavisworksVersion(),
                                pluginVersion = "1.0.0"
                            });
                            var content = new StringContent(payload, Encoding.UTF8, "application/json");
                            var response = await client.PostAsync($"http://localhost:{BridgePort}/plugins/register", content);

                            if (response.IsSuccessStatusCode)
                            {
                                SetStatus("Bridge Connected", Color.Green);
                                return;
                            }
                        }
                    }
                    catch
                    {
                        // Only an exception, such as a refused connection or a timeout, resets the
                        // status here; a non-success HTTP reply leaves the status as it was.
                        SetStatus("Waiting for Bridge...", Color.Orange);
                    }
                    // The Bridge may be down or still starting (an error status): wait before retrying.
                    await Task.Delay(2000);
                }
            }
            catch (Exception ex)
            {
                ZALLARIANavisworksPlugin.Log("RegisterWithBridge failed", ex);
            }
        }

        private static async void UnregisterFromBridgeAsync()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(3);
                    await client.DeleteAsync($"http://localhost:{BridgePort}/plugins/register/navisworks");
                }
            }
            catch { }
        }

        private static string GetNavisworksVersion()
        {
            try
            {
                var product = Autodesk.Navisworks.Api.Application.Version.RuntimeProductName;
                // The newest year is checked first. A product name with none of these years, or
                // any error while reading it, reports "unknown".
                if (product.Contains("2027")) return "2027";
                if (product.Contains("2026")) return "2026";
                if (product.Contains("2025")) return "2025";
                if (product.Contains("2024")) return "2024";
                if (product.Contains("2023")) return "2023";
                return "unknown";
            }
            catch { return "unknown"; }
        }
    }
}
