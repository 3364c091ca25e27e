/*
 * Test helpers for the Navisworks plug-in. Nw loads test-model.json as the active document and
 * runs router actions on it, sending their parameters through JSON. UiLoop runs a WinForms message
 * loop on its own STA thread so tests can run code on it. FakeBridge listens on localhost:7432,
 * answers every request with 200 and records each one as a string.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using ZALLARIA.NavisworksPlugin.Operations;

// The active document and the plug-in's server are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALLARIA.NavisworksPlugin.Tests
{
    /// <summary>Opens the test model as the active document and runs router actions on it.</summary>
    internal static class Nw
    {
        public static Document Open()
        {
            var doc = new Document();
            doc.OpenFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test-model.json"));
            // The assignment returns the document it stores; Run and Fails act on the active
            // document, so Open must run first.
            return Autodesk.Navisworks.Api.Application.ActiveDocument = doc;
        }

        /// <summary>Parameters go through JSON as the server's request does; the result comes back as JSON.</summary>
        public static JObject Run(string action, object parameters = null)
        {
            // Serialising and then deserialising turns an anonymous object into the server's
            // dictionary shape: Json.NET gives nested values back as primitives or tokens, with
            // whole numbers as long and arrays as JArray, so { limit = 5 } reaches the action as
            // 5L.
            var p = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(parameters ?? new { }));
            return JObject.FromObject(NavisworksOperationRouter.Route(action).Execute(Autodesk.Navisworks.Api.Application.ActiveDocument, p));
        }

        /// <summary>
        /// Gives the message of whatever exception the action throws; the assertion fails if
        /// nothing is thrown.
        /// </summary>
        public static string Fails(string action, object parameters = null) =>
            Assert.ThrowsAny<Exception>(() => Run(action, parameters)).Message;

        public static string[] Names(JToken items) => items.Select(i => (string)i["name"]).ToArray();

        /// <summary>
        /// Searches the first model's whole tree, root included; First throws when no item has that
        /// display name.
        /// </summary>
        public static ModelItem Item(Document doc, string name) =>
            doc.Models[0].RootItem.DescendantsAndSelf.First(i => i.DisplayName == name);

        public static void Select(string pattern) => Run("find_items_by_name", new { pattern, select = true });

        /// <summary>Search sets "Ducts", "Walls" and "Pipes" by the Item Type property.</summary>
        public static void TypeSets()
        {
            foreach (var t in new[] { "Duct", "Wall", "Pipe" })
                Run("create_search_set", new { name = t + "s", property = "Type", @operator = "equals", value = t });
        }

        public static void Until(Func<bool> condition, int ms = 8000)
        {
            // Polls every 50 ms until the condition holds or the time runs out, then checks once
            // more, so a condition that becomes true right at the deadline still passes.
            for (var end = DateTime.UtcNow.AddMilliseconds(ms); !condition() && DateTime.UtcNow < end;) Thread.Sleep(50);
            Assert.True(condition());
        }
    }

    /// <summary>A thread running the WinForms loop, as Navisworks' UI thread does.</summary>
    public sealed class UiLoop : IDisposable
    {
        private WindowsFormsSynchronizationContext _ctx;

        public UiLoop()
        {
            var ready = new ManualResetEventSlim();
            var t = new Thread(() =>
            {
                // _ctx is set on the loop thread; Run and Dispose use it, which is why the
                // constructor waits for ready.
                _ctx = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(_ctx);
                ready.Set();
                System.Windows.Forms.Application.Run();
            }) { IsBackground = true };
            // WinForms needs an STA thread, and the apartment must be set before Start.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            ready.Wait();
        }

        public T Run<T>(Func<T> f)
        {
            T r = default;
            Exception error = null;
            // Send blocks until the delegate has run on the loop thread; an exception is caught
            // there and rethrown on the caller's thread.
            _ctx.Send(_ => { try { r = f(); } catch (Exception e) { error = e; } }, null);
            if (error != null) throw error;
            return r;
        }

        /// <summary>
        /// Post queues ExitThread onto the loop so Application.Run returns and the thread ends.
        /// </summary>
        public void Dispose() => _ctx.Post(_ => System.Windows.Forms.Application.ExitThread(), null);
    }

    /// <summary>A loopback listener standing in for the Bridge on 7432: answers 200 and records each request.</summary>
    public sealed class FakeBridge : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

        public FakeBridge()
        {
            _listener.Prefixes.Add("http://localhost:7432/");
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // GetContext blocks until a request arrives; once Dispose closes the
                        // listener it throws, and the empty catch ends the thread.
                        var ctx = _listener.GetContext();
                        using (var r = new StreamReader(ctx.Request.InputStream))
                            Requests.Enqueue(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " + r.ReadToEnd());
                        ctx.Response.StatusCode = 200;
                        ctx.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Close();
    }
}
