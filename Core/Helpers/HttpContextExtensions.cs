using Microsoft.AspNetCore.Http;

namespace Core.Helpers;

public static class HttpContextExtensions
{
    public static string GetTerminalIp(this HttpContext httpContext)
    {
        var hinfo = httpContext.Request.Headers;
        return hinfo.ContainsKey("X-Forwarded-For") ? (string)hinfo["X-Forwarded-For"] : httpContext.Connection.RemoteIpAddress.ToString();
    }
}
