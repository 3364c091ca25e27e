/*
 * Runs a localhost HTTP endpoint that passes JSON execute requests to the RequestDispatcher and
 * writes the results back as JSON. Start binds the first free port in a ten-port range from the
 * given base, records it in Port, and runs ListenLoop on the thread pool. Each accepted request
 * goes through HandleRequest without being awaited, so a slow operation does not hold up accepting
 * the next one. Stop clears the running flag and stops the listener, which ends the loop. Errors
 * are logged to a temp file and answered with status 500.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZALLARIA.Shared.Models;

namespace ZALLARIA.RevitPlugin.Server
{
    public class PluginHttpServer
    {
        /// <summary>
        /// With base 7437, ports 7437 through 7446 are tried.
        /// </summary>
        private const int PortRange = 10;

        public int Port { get; private set; }

        private readonly int _basePort;
        private HttpListener _listener;
        private bool _running;
        private readonly RequestDispatcher _dispatcher;

        public PluginHttpServer(int port, RequestDispatcher dispatcher)
        {
            _basePort = port;
            _dispatcher = dispatcher;
        }

        public void Start()
        {
            // A port already in use makes listener.Start throw HttpListenerException. That
            // listener is closed and the next port is tried. If all ten fail,
            // InvalidOperationException names the whole range.
            for (int p = _basePort; p < _basePort + PortRange; p++)
            {
                var listener = new HttpListener();
                listener.Prefixes.Add($"http://localhost:{p}/");
                try
                {
                    listener.Start();
                    _listener = listener;
                    Port = p;
                    _running = true;
                    // _running and Port are set before the loop starts, so its first check passes
                    // and callers can read the bound port as soon as Start returns.
                    Task.Run(() => ListenLoop());
                    return;
                }
                catch (HttpListenerException)
                {
                    try { listener.Close(); } catch { }
                    continue;
                }
            }
            throw new InvalidOperationException($"No free port available in range {_basePort}-{_basePort + PortRange - 1}.");
        }

        public void Stop()
        {
            _running = false;
            _listener.Stop();
        }

        private async Task ListenLoop()
        {
            while (_running)
            {
                try
                {
                    // Once the listener is stopped, GetContextAsync throws HttpListenerException,
                    // which breaks the loop. Any other error is written to the console and
                    // accepting continues.
                    var context = await _listener.GetContextAsync();
                    // The task is discarded so requests run concurrently. HandleRequest catches
                    // its own exceptions.
                    _ = HandleRequest(context);
                }
                catch (HttpListenerException) { break; }
                catch (Exception ex)
                {
                    System.Console.WriteLine("[ZALLARIA] Server error: " + ex.Message);
                }
            }
        }

        private async Task HandleRequest(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string method = context.Request.HttpMethod;

            try
            {
                // /health answers with fixed JSON without touching the dispatcher, so it responds
                // even while Revit is busy.
                if (path == "/health" && method == "GET")
                {
                    WriteJson(context, new { success = true, tool = "revit", version = "1.0.0" });
                    return;
                }

                if (path == "/execute" && method == "POST")
                {
                    // A page in the user's browser sends its Origin; the Bridge and other local callers send none.
                    if (context.Request.Headers["Origin"] != null)
                    {
                        // Any Origin header, whatever its value, gets 403 before the body is read.
                        context.Response.StatusCode = 403;
                        WriteJson(context, new { success = false, error = "Requests from a web page are not accepted." });
                        return;
                    }
                    string body = await ReadBody(context.Request);
                    var request = JsonConvert.DeserializeObject<ExecuteRequest>(body);
                    // This await lasts until Revit runs the operation through the dispatcher's
                    // external event, so the response is written only after Revit has processed
                    // the request.
                    var result = await _dispatcher.DispatchAsync(request);
                    WriteJson(context, result);
                    return;
                }

                // Any other path or method combination, such as GET /execute, gets 404.
                context.Response.StatusCode = 404;
                WriteJson(context, new { error = "Unknown endpoint: " + path });
            }
            catch (Exception ex)
            {
                LogError(path, ex);
                try
                {
                    // If writing this 500 response fails, for example because a response was
                    // already sent, the connection is aborted instead.
                    context.Response.StatusCode = 500;
                    WriteJson(context, new { success = false, error = ex.Message });
                }
                catch
                {
                    try { context.Response.Abort(); } catch { }
                }
            }
        }

        private static void LogError(string path, Exception ex)
        {
            try
            {
                // Each error appends one line with a local ISO 8601 timestamp, the path and the
                // full exception to a file in a zallaria folder under the temp directory. Logging
                // failures are ignored so they cannot replace the original error.
                string dir = Path.Combine(Path.GetTempPath(), "zallaria");
                Directory.CreateDirectory(dir);
                string line = $"{DateTime.Now:O}  {path}  {ex}{Environment.NewLine}";
                File.AppendAllText(Path.Combine(dir, "revit-plugin.log"), line);
            }
            catch { }
        }

        private void WriteJson(HttpListenerContext context, object data)
        {
            string json = JsonConvert.SerializeObject(data);
            byte[] buffer = Encoding.UTF8.GetBytes(json);
            context.Response.ContentType = "application/json";
            // Setting ContentLength64 before writing sends a fixed-length body. Close then ends
            // the response, so WriteJson can run only once per request.
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.Close();
        }

        private async Task<string> ReadBody(HttpListenerRequest request)
        {
            // The body is decoded with the encoding the request declares.
            using var reader = new System.IO.StreamReader(request.InputStream, request.ContentEncoding);
            return await reader.ReadToEndAsync();
        }
    }
}
