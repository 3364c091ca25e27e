/*
 * Serves a small JSON interface on localhost: /health reports readiness, and POST /execute runs
 * one named operation against the active Navisworks document. A background thread accepts
 * connections and hands each one to the thread pool. The operation itself is marshalled onto the
 * thread that built the server, through a hidden Control, otherwise through the captured
 * SynchronizationContext, otherwise inline. The result or exception is captured inside the
 * marshalled delegate and dealt with on the pool thread, so an operation failure becomes a 500
 * carrying the exception message.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using ZALLARIA.Shared.Models;
using ZALLARIA.NavisworksPlugin.Operations;

namespace ZALLARIA.NavisworksPlugin.Server
{
    public class NavisworksHttpServer
    {
        private readonly HttpListener _listener;
        private readonly int _port;
        private bool _running;
        private Thread _listenerThread;

        /// <summary>
        /// Both are captured in the constructor, so the server has to be built on the UI thread for
        /// marshalling to reach that thread.
        /// </summary>
        private SynchronizationContext _uiContext;
        private Control _marshal;

        public NavisworksHttpServer(int port)
        {
            _port = port;
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://localhost:{port}/");

            try
            {
                _marshal = new Control();
                // Force handle creation on the calling (plugin) thread.
                _ = _marshal.Handle;
            }
            catch { _marshal = null; }

            _uiContext = SynchronizationContext.Current;
        }

        public void Start()
        {
            _running = true;
            _listener.Start();

            _listenerThread = new Thread(ListenLoop) { IsBackground = true, Name = "ZALLARIA-NavisworksHttp" };
            _listenerThread.Start();
        }

        public void Stop()
        {
            _running = false;
            try { _listener.Stop(); } catch { }
        }

        private void ListenLoop()
        {
            // Stop ends this loop by closing the listener, which makes the blocking GetContext
            // throw; any other error skips to the next request.
            while (_running && _listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (HttpListenerException) { break; }
                catch (ObjectDisposedException) { break; }
                catch { continue; }

                // ctx is a new local on each pass, so each queued work item keeps its own request.
                ThreadPool.QueueUserWorkItem(_ => HandleRequest(ctx));
            }
        }

        private void HandleRequest(HttpListenerContext ctx)
        {
            // Trailing slashes and letter case are ignored: "/Health/" becomes "/health", and "/"
            // becomes empty and is reset to "/".
            var path = (ctx.Request.Url.AbsolutePath ?? "/").TrimEnd('/').ToLowerInvariant();
            if (path.Length == 0) path = "/";

            try
            {
                if (path == "/health")
                {
                    Write(ctx, 200, new { ok = true, app = "navisworks", version = "1.0.3",
                        uiMarshalingReady = _marshal != null && _marshal.IsHandleCreated });
                    return;
                }

                // Any other method on /execute, like any other path, falls through to the 404
                // below.
                if (path == "/execute" && ctx.Request.HttpMethod == "POST")
                {
                    // A page in the user's browser sends its Origin; the Bridge and other local callers send none.
                    if (ctx.Request.Headers["Origin"] != null)
                    {
                        Write(ctx, 403, new { error = "Requests from a web page are not accepted." });
                        return;
                    }
                    var body = ReadBody(ctx.Request);
                    var request = JsonConvert.DeserializeObject<ExecuteRequest>(body);
                    object result = null;
                    Exception capturedException = null;
                    Action run = () =>
                    {
                        try
                        {
                            var op = NavisworksOperationRouter.Route(request.Action);
                            result = op.Execute(Autodesk.Navisworks.Api.Application.ActiveDocument, request.Parameters);
                        }
                        catch (Exception innerEx)
                        {
                            capturedException = innerEx;
                        }
                    };

                    if (_marshal != null && _marshal.IsHandleCreated)
                    {
                        // Invoke blocks this pool thread until run has finished on the UI thread,
                        // so result and capturedException are set before they are read.
                        _marshal.Invoke(run);
                    }
                    else if (_uiContext != null)
                    {
                        _uiContext.Send(_ => run(), null);
                    }
                    else
                    {
                        run();
                    }

                    // Rethrowing here sends an operation's exception to the catch below, which
                    // turns it into a 500.
                    if (capturedException != null) throw capturedException;

                    Write(ctx, 200, result);
                    return;
                }

                Write(ctx, 404, new { error = $"Unknown endpoint: {path}" });
            }
            catch (Exception ex)
            {
                // The client may be gone (or the answer half-written): then the error cannot be
                // written either, and the connection is dropped instead of throwing on this thread.
                try { Write(ctx, 500, new { error = ex.Message }); }
                catch { try { ctx.Response.Abort(); } catch { } }
            }
        }

        private void Write(HttpListenerContext ctx, int statusCode, object data)
        {
            // Null-valued properties are left out of the JSON. The length is taken from the UTF-8
            // bytes rather than the string, and Close ends the response.
            var json = JsonConvert.SerializeObject(data, Formatting.None, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
            var buffer = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = statusCode;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = buffer.Length;
            ctx.Response.OutputStream.Write(buffer, 0, buffer.Length);
            ctx.Response.Close();
        }

        private string ReadBody(HttpListenerRequest req)
        {
            // Falls back to UTF-8 when the request declares no encoding.
            using (var reader = new StreamReader(req.InputStream, req.ContentEncoding ?? Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
