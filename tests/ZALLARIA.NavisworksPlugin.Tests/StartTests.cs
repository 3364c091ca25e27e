/*
 * Starts the plug-in as the host would, creating and calling its plug-in classes on the WinForms
 * UI thread of the shared UiLoop fixture. It checks the plug-in through real HTTP on port 7434.
 * Load calls OnLoaded, and Dispose, which xUnit runs after every test, calls OnUnloading, so each
 * test starts the listener and stops it again. The tests cover bridge registration with the pane's
 * status, the health and execute endpoints, and the add-in command that toggles the dock pane.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.Navisworks.Api.Plugins;
using Newtonsoft.Json.Linq;
using Xunit;
using NwApp = Autodesk.Navisworks.Api.Application;

namespace ZALLARIA.NavisworksPlugin.Tests
{
    /// <summary>
    /// Tests in the ports collection share one UiLoop, and because they belong to one collection
    /// they never run at the same time.
    /// </summary>
    [CollectionDefinition("ports")]
    public class PortsCollection : ICollectionFixture<UiLoop> { }

    /// <summary>The plug-in started as Navisworks starts it: plug-ins created and called on a UI thread running the WinForms loop.</summary>
    [Collection("ports")]
    public sealed class StartTests : IDisposable
    {
        private readonly UiLoop _ui;
        private readonly HttpClient _http = new HttpClient();
        private EventWatcherPlugin _watcher;

        public StartTests(UiLoop ui) { _ui = ui; Nw.Open(); }

        private void Load() => _ui.Run(() => { _watcher = new ZALLARIAEventWatcherPlugin(); _watcher.OnLoaded(); return 0; });

        /// <summary>
        /// If Load never ran, a new watcher is created only so that OnUnloading can be called.
        /// </summary>
        public void Dispose() => _ui.Run(() => { (_watcher ?? new ZALLARIAEventWatcherPlugin()).OnUnloading(); return 0; });

        private async Task<(int, JObject)> Post(string body)
        {
            var r = await _http.PostAsync("http://localhost:7434/execute", new StringContent(body, Encoding.UTF8, "application/json"));
            return ((int)r.StatusCode, JObject.Parse(await r.Content.ReadAsStringAsync()));
        }

        [Fact]
        public async Task OnLoaded_registers_with_the_bridge_the_pane_follows_and_OnUnloading_unregisters()
        {
            Load();
            var pane = _ui.Run(() => new ZALLARIANavisworksPlugin().CreateControlPane());
            // Controls[2] holds the status text and Controls[1] the indicator colour, and both are
            // read on the UI thread.
            Func<string> status = () => _ui.Run(() => pane.Controls[2].Text);
            Assert.Equal("Waiting for Bridge...", status());
            Assert.Equal(System.Drawing.Color.Orange, _ui.Run(() => pane.Controls[1].BackColor));

            using (var bridge = new FakeBridge())
            {
                // The status changes only once the bridge is listening, so the test polls until it
                // reads Bridge Connected.
                Nw.Until(() => status() == "Bridge Connected");
                Assert.Equal(System.Drawing.Color.Green, _ui.Run(() => pane.Controls[1].BackColor));
                // "POST /plugins/register " is 23 characters, so Substring(23) leaves only the
                // JSON body.
                var register = bridge.Requests.Where(r => r.StartsWith("POST /plugins/register "))
                    .Select(r => JObject.Parse(r.Substring(23))).First(r => (string)r["name"] == "navisworks");
                Assert.Equal((7434, "2025"), ((int)register["port"], (string)register["version"]));

                // Unloading happens here while the bridge still listens. _watcher is then cleared
                // so the later xUnit Dispose unloads a fresh instance.
                Dispose();
                _watcher = null;
                Nw.Until(() => bridge.Requests.Any(r => r.StartsWith("DELETE /plugins/register/navisworks")));
                // Once unloaded, the listener no longer answers health requests.
                await Assert.ThrowsAnyAsync<Exception>(() => _http.GetStringAsync("http://localhost:7434/health"));
            }
        }

        [Fact]
        public async Task Health_reports_ui_marshaling_ready_and_execute_runs_actions_on_the_active_document()
        {
            Load();
            Assert.True((bool)JObject.Parse(await _http.GetStringAsync("http://localhost:7434/health"))["uiMarshalingReady"]);

            var (code, info) = await Post("{\"action\":\"health_check\"}");
            Assert.Equal((200, "navisworks"), (code, (string)info["app"]));
            (code, info) = await Post("{\"action\":\"get_document_info\",\"parameters\":{}}");
            Assert.Equal((200, "test-model.json", "Feet", "Test.nwc"), (code, (string)info["title"], (string)info["units"], (string)info["models"][0]["name"]));

            (code, info) = await Post("{\"action\":\"no_such\",\"parameters\":{}}");
            Assert.Equal(500, code);
            // An unknown action returns 500 together with the list of available actions.
            Assert.Contains("Unknown Navisworks action: 'no_such'. Available: health_check, get_document_info", (string)info["error"]);

            // A page in the user's browser may post here too; what it sends carries its origin, and is refused.
            var page = new HttpRequestMessage(HttpMethod.Post, "http://localhost:7434/execute") { Content = new StringContent("{\"action\":\"select_all\",\"parameters\":{}}") };
            page.Headers.Add("Origin", "http://page.example");
            Assert.Equal(403, (int)(await _http.SendAsync(page)).StatusCode);
            // Nothing got selected, so the refused request never reached select_all.
            Assert.Empty(Nw.Run("get_current_selection")["items"]);

            NwApp.ActiveDocument = null;
            // Without an active document, execute returns the error in the JSON body.
            Assert.Equal("No active Navisworks document", (string)(await Post("{\"action\":\"get_document_info\",\"parameters\":{}}")).Item2["error"]);
        }

        [Fact]
        public void The_add_in_command_toggles_the_dock_pane()
        {
            // The dock pane record is looked up by its plug-in id. Execute shows the pane the
            // first time and hides it the second time.
            var record = (DockPanePluginRecord)NwApp.Plugins.FindPlugin("ZALLARIANavisworks.ZALLARIA");
            var command = new ZALLARIACommandPlugin();
            _ui.Run(() => command.Execute());
            Assert.True(record.LoadedPlugin.Visible);
            Assert.IsType<ZALLARIAStatusControl>(record.LoadedPlugin.Pane);
            _ui.Run(() => command.Execute());
            Assert.False(record.LoadedPlugin.Visible);
        }
    }
}
