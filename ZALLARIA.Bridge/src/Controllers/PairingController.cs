/*
 * Finishes browser-based pairing and renders the result as a standalone HTML page. Callback passes
 * state, token and email to ConnectionService.CompleteConnect. On success it returns a page that
 * counts down and then redirects to ZallariaUrls.Home. On failure it returns status 400 with the
 * HTML-encoded error message. Both pages are built by replacing placeholders in PageShell and
 * embed the inline SVG logo. Status exposes the same service's connection state so the tray app
 * can poll for completion.
 */
using ZALLARIA.Bridge.Services;
using ZALLARIA.Shared;
using Microsoft.AspNetCore.Mvc;

namespace ZALLARIA.Bridge.Controllers;

/// <summary>
/// Receives the login callback from the browser. ZALLARIA sends the user here as
/// http://localhost:5765/pairing/callback?state=...&token=...&email=...
/// The Bridge validates the state, stores the token, then shows a page that
/// redirects back to ZALLARIA.
/// </summary>
[ApiController]
[Route("pairing")]
public class PairingController : ControllerBase
{
    private readonly ConnectionService _connection;

    // ZALLARIA logo.
    private static readonly string Logo =
        "<svg class='logo' xmlns='http://www.w3.org/2000/svg' viewBox='0 0 238.68 240.56'>" +
        "<path d='M238.26,237.71c.02,1.58-1.3,2.84-3.05,2.84H4.08c-2.02.05-3.58-.95-3.57-2.58l.12-16.22,83.64-16.5c36.68,3.74,116.61,12.29,153.8,16.32l.2,16.14Z'/>" +
        "<path d='M.77,109.4c-.14.12-.3.21-.47.29-.52-2,.26-3.8.24-5.79-.03-3.47-.17-6.99.04-10.46C38.41,63.7,79.05,31.08,116.69,1.28c3.97-3.75,8.43,2.41,11.48,4.75,35.15,27.88,74.4,59.2,109.96,87.02l-.27,16.14c-34-18.550-92.73-55.37-126.22-72.25-29.73,17.94-58.29,38.99-87.64,57.87-3.73,2.54-7.46,5.09-11.2,7.63-3.95,2.69-8.08,5.56-12.63,7.33.19-.28.48-.49.82-.59-.07.08-.15.16-.23.23Z'/>".Replace("18.550", "18.55") +
        "<path d='M117.4,93.59l-10.82-4.36c-.83-.33-2.71.55-3.59,1l-75.41,38.92L.8,142.72l-.27-17.5,44.06-28.42,64-41.45c2.1-1.36,3.32-1.47,5.53-.23l43.94,24.5,80.08,44.89-.13,17.89-120.61-48.81Z'/>" +
        "<path d='M102.66,190.81l-10.93-1.41c-2.36-.31-4.99-.47-7.22.04l-3.94.89-42.27,9.18-4.37.9L.61,207.46l-.05-17.88,20.06-6.95,77.43-26.92,139.98,33.45.1,18.01-28.29-3.3-26.36-3.26-28.38-3.46-10.46-1.31-16.43-2.06-25.56-2.98Z'/>" +
        "<path d='M186.75,161.32l-87.08-22.52-69.09,25.5L.74,175.17c.48-.17-.11-8.08-.12-8.8-.03-3,.01-6.05-.12-9.02-.05-1.12,8.17-4.32,9.32-4.84,1.56-.69,3.08-1.43,4.61-2.17l11.11-5.41c7.05-3.43,14.11-6.87,21.16-10.3.56-.27,1.12-.55,1.68-.82l55.13-26.78c.65-.31,2.59-.18,3.44.14l131.2,49.82.02,17.48-10.1-1.98c-1.83-.36-4.040-1.15-6.02-1.92l-35.32-9.26Z' fill='#87ceeb' stroke='#07252f' stroke-miterlimit='10'/>".Replace("4.040", "4.04") +
        "</svg>";

    /// <summary>
    /// __TITLE__, __BODY__ and __SCRIPT__ are filled first. Page-specific placeholders such as
    /// __EMAIL__, __HOME__ and __MESSAGE__ only exist after the body and script are inserted, so
    /// they must be replaced afterwards.
    /// </summary>
    private const string PageShell =
        @"<!doctype html>
<html><head><meta charset='utf-8'><title>__TITLE__ - ZALLARIA Bridge</title>
<style>
  body { margin:0; font-family:-apple-system,Segoe UI,Roboto,sans-serif;
         background:#F3F4F6; color:#111827; display:flex; height:100vh;
         align-items:center; justify-content:center; }
  .card { background:#fff; border:1px solid #E5E7EB; border-radius:16px;
          padding:40px 48px; text-align:center; max-width:440px;
          box-shadow:0 10px 30px rgba(0,0,0,.06); }
  .logo { width:56px; height:56px; margin:0 auto 20px; display:block; }
  h1 { font-size:22px; margin:0 0 10px; }
  p { color:#6B7280; margin:6px 0 0; font-size:15px; line-height:1.5; }
  .btn { display:inline-block; margin-top:24px; background:#87CEEB; color:#000;
         text-decoration:none; font-weight:600; font-size:15px;
         padding:12px 22px; border-radius:10px; }
  .btn:hover { background:#79B9D3; }
</style></head>
<body><div class='card'>__BODY__</div>__SCRIPT__</body></html>";

    public PairingController(ConnectionService connection)
    {
        _connection = connection;
    }

    [HttpGet("callback")]
    public ContentResult Callback(
        [FromQuery] string? state,
        [FromQuery] string? token,
        [FromQuery] string? email)
    {
        // When ok is false the error page is built from error, which the null-forgiving operator
        // takes to be set in that case. The 400 status lets the browser see the pairing as failed.
        var (ok, error) = _connection.CompleteConnect(state, token, email);
        return new ContentResult
        {
            ContentType = "text/html",
            StatusCode = ok ? 200 : 400,
            Content = ok ? SuccessPage(email) : ErrorPage(error!)
        };
    }

    /// <summary>Lets the tray app check whether a connection has completed.</summary>
    [HttpGet("status")]
    public IActionResult Status() => Ok(new { connected = _connection.IsConnected, userEmail = _connection.UserEmail });

    private static string SuccessPage(string? email)
    {
        // The email comes straight from the query string and is placed into HTML, so it is
        // encoded. A null or empty email shows "your account" instead.
        string who = string.IsNullOrEmpty(email) ? "your account" : System.Net.WebUtility.HtmlEncode(email);
        string body = Logo +
                      "<h1>ZALLARIA Bridge is now linked to __EMAIL__.</h1>" +
                      "<p>Open ZALLARIA to link your model to a project.</p>" +
                      "<a id='btn' class='btn' href='__HOME__'>Go to ZALLARIA (<span id='cd'>10</span>)</a>";

        // Counts down once per second from the 10 already shown in the markup. For example, ticks
        // show 9 down to 1, and the tenth tick reaches 0, stops the timer and navigates home.
        string script =
            @"<script>
var n=10,el=document.getElementById('cd');
var t=setInterval(function(){n--;if(n<=0){clearInterval(t);window.location.href='__HOME__';}else{el.textContent=n;}},1000);
</script>";

        // String.Replace substitutes every occurrence, so __HOME__ is filled in both the button
        // link and the script.
        return PageShell.Replace("__TITLE__", "Connected")
                        .Replace("__BODY__", body)
                        .Replace("__SCRIPT__", script)
                        .Replace("__EMAIL__", who)
                        .Replace("__HOME__", ZallariaUrls.Home);
    }

    private static string ErrorPage(string message)
    {
        string body = Logo +
                      "<h1>Couldn't connect</h1>" +
                      "<p>__MESSAGE__</p>" +
                      "<p>Please return to the ZALLARIA Bridge window and try again.</p>";

        // __SCRIPT__ is emptied, so the error page never redirects. The message is encoded before
        // insertion.
        return PageShell.Replace("__TITLE__", "Couldn't connect")
                        .Replace("__BODY__", body)
                        .Replace("__SCRIPT__", "")
                        .Replace("__MESSAGE__", System.Net.WebUtility.HtmlEncode(message));
    }
}
