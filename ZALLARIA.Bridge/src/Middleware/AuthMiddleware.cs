/*
 * Checks a session token on incoming requests, except plugin registration, pairing and the status
 * route, which pass through unchecked. InvokeAsync either hands the context to the next middleware
 * or ends the request with a 401 JSON error.
 */
using Microsoft.AspNetCore.Http;
using ZALLARIA.Bridge.Services;

namespace ZALLARIA.Bridge.Middleware;

public class AuthMiddleware
{
    private readonly RequestDelegate _next;
    private readonly AuthService _auth;

    public AuthMiddleware(RequestDelegate next, AuthService auth)
    {
        _next = next;
        _auth = auth;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // A null path becomes an empty string, which matches no exempt route, so it still gets the
        // token check.
        var path = context.Request.Path.Value ?? "";

        // Plugin registration routes, pairing and status are exempt
        if (path.StartsWith("/plugins/") || path == "/bridge/status" || path.StartsWith("/pairing"))
        {
            await _next(context);
            return;
        }

        var authHeader = context.Request.Headers["Authorization"].ToString();
        if (!_auth.ValidateToken(authHeader))
        {
            context.Response.StatusCode = 401;
            await context.Response.WriteAsJsonAsync(new { error = "Unauthorized: invalid or missing session token" });
            // Returning without calling _next stops the pipeline, so no later handler runs.
            return;
        }

        await _next(context);
    }
}
