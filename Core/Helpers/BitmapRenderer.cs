using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace Core.Helpers;

/// <summary>
/// Renders a ZXing bit matrix into an ImageSharp image: dark modules on a light background, swapped when inverted.
/// </summary>
public class BitmapRenderer : IBarcodeRenderer<Image>
{
    private readonly Rgba32 _foreground;
    private readonly Rgba32 _background;

    public BitmapRenderer(bool inverted)
    {
        _foreground = inverted ? Color.White : Color.Black;
        _background = inverted ? Color.Black : Color.White;
    }

    public Image Render(BitMatrix matrix, BarcodeFormat format, string content)
    {
        return Render(matrix, format, content, null);
    }

    /// <summary>
    /// Options are ignored. Each module becomes one pixel with no scaling or margin, so a 21x21
    /// matrix yields a 21x21 image.
    /// </summary>
    public Image Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
    {
        var image = new Image<Rgba32>(matrix.Width, matrix.Height);
        for (var y = 0; y < matrix.Height; y++)
        {
            for (var x = 0; x < matrix.Width; x++)
            {
                image[x, y] = matrix[x, y] ? _foreground : _background;
            }
        }

        return image;
    }
}
