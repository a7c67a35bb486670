/*
 * Determines a terminal's IP address from the request.
 */
using Microsoft.AspNetCore.Http;

namespace Core.Helpers;

public static class HttpContextExtensions
{
    public static string GetTerminalIp(this HttpContext httpContext)
    {
        var headers = httpContext.Request.Headers;
        // A present X-Forwarded-For header is returned whole, even when it lists several
        // comma-separated addresses; otherwise the connection's remote address is used.
        return headers.ContainsKey("X-Forwarded-For") ? (string)headers["X-Forwarded-For"] : httpContext.Connection.RemoteIpAddress.ToString();
    }
}
