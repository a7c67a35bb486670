/*
 * Renders a payload as a QR code PNG of the requested size.
 */
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using ZXing;
using ZXing.QrCode;

namespace Core.Helpers;

public static class QrHelper
{
    public static byte[] GenerateQrCodePng(string payload, int width, int height, bool inverted)
    {
        // Margin 0 leaves no quiet zone around the code; width, height and the inverted flag go to
        // the writer and renderer unchanged.
        var qrCodeWriter = new BarcodeWriter<Image>
        {
            Encoder = new QRCodeWriter(),
            Options =
            {
                Margin = 0,
                Width = width,
                Height = height
            },
            Format = BarcodeFormat.QR_CODE,
            Renderer = new BitmapRenderer(inverted)
        };
        using var img = qrCodeWriter.Write(payload);
        using var stream = new MemoryStream();
        // The PNG is written to memory and returned as bytes; the image and stream are disposed on
        // return.
        img.Save(stream, new PngEncoder());
        return stream.ToArray();
    }
}
