/*
 * Flurl helpers: WithAuthSession copies an auth session's cookies and headers onto a request, with
 * the string and Url overloads building a FlurlRequest first, and GetRgba32ImageAsync downloads a
 * response and decodes it into an ImageSharp RGBA32 image.
 */
using System.Threading;
using System.Threading.Tasks;
using Core.Network.Model;
using Flurl;
using Flurl.Http;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Core.Helpers;

public static class FlurlExtensions
{
    public static IFlurlRequest WithAuthSession(this IFlurlRequest req, AuthSessionDto authSessionDto)
    {
        req.WithCookies(authSessionDto.Cookies);
        req.WithHeaders(authSessionDto.Headers, true);
        return req;
    }
    
    public static IFlurlRequest WithAuthSession(this Url url, AuthSessionDto authSessionDto)
    {
        var req = new FlurlRequest(url);
        return req.WithAuthSession(authSessionDto);
    }

    public static IFlurlRequest WithAuthSession(this string url, AuthSessionDto authSessionDto)
    {
        var req = new FlurlRequest(url);
        return req.WithAuthSession(authSessionDto);
    }
    
    public static Task<Image<Rgba32>> GetRgba32ImageAsync(this IFlurlRequest req)
    {
        // Overloads without a token pass CancellationToken.None, so their download cannot be
        // cancelled.
        return req.GetRgba32ImageAsync(CancellationToken.None);
    }
    
    public static async Task<Image<Rgba32>> GetRgba32ImageAsync(this IFlurlRequest req, CancellationToken ct)
    {
        // The response stream is disposed only after decoding finishes, because the await using
        // ends with the method.
        await using var qrStream = await req.GetStreamAsync(ct);
        return await Image.LoadAsync<Rgba32>(qrStream);
    }

    public static Task<Image<Rgba32>> GetRgba32ImageAsync(this Url url)
    {
        var req = new FlurlRequest(url);
        return req.GetRgba32ImageAsync();
    }

    public static Task<Image<Rgba32>> GetRgba32ImageAsync(this string url)
    {
        var req = new FlurlRequest(url);
        return req.GetRgba32ImageAsync();
    }
}
