/*
 * Registers TerminalConnectionMiddleware in the ASP.NET Core pipeline; where this call sits among
 * other Use calls decides when it runs.
 */
using Core.Network.TerminalConnection;
using Microsoft.AspNetCore.Builder;

namespace Core.Helpers;

public static class TerminalConnectionMiddlewareExtensions
{
    public static IApplicationBuilder UseTerminalConnection(this IApplicationBuilder builder)
    {
        return builder.UseMiddleware<TerminalConnectionMiddleware>();
    }
}
