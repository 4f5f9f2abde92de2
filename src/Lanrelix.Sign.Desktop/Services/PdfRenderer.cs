/*
 * Reads PDF files for display through PDFtoImage. Every call opens its own read stream on the
 * path, so calls share no state. Invalid arguments or any failure while reading yield a neutral
 * value instead of an exception: 0 pages, a 0×0 size or null bytes.
 */
using PDFtoImage;
using SkiaSharp;
using Lanrelix.Sign.Core.Services;

namespace Lanrelix.Sign.Desktop.Services;

/// <summary>
/// Implementación real de la visualización de PDF en escritorio.
/// </summary>
public class PdfRenderer : IPdfRenderer
{
    public int GetPageCount(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return 0;
        }

        try
        {
            using var stream = File.OpenRead(path);
            return Conversion.GetPageCount(stream);
        }
        catch
        {
            return 0;
        }
    }

    public (double Width, double Height) GetPageSize(string path, int pageIndex)
    {
        // A negative index is rejected up front. An index past the last page reaches the library
        // and is caught, ending as (0, 0).
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || pageIndex < 0)
        {
            return (0, 0);
        }

        try
        {
            using var stream = File.OpenRead(path);
            var size = Conversion.GetPageSize(stream, pageIndex);
            return (size.Width, size.Height);
        }
        catch
        {
            return (0, 0);
        }
    }

    public Task<byte[]?> RenderPageAsync(string path, int pageIndex, int targetWidthPx = 1080)
    {
        // Rasterising runs on a thread-pool thread, so the caller is not blocked. The argument
        // checks also run there.
        return Task.Run(() =>
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || pageIndex < 0)
            {
                return (byte[]?)null;
            }

            try
            {
                using var stream = File.OpenRead(path);

                // Width fixes the output's pixel width, and with WithAspectRatio the height
                // follows the page's proportions. White fills any transparent areas.
                var options = new RenderOptions(
                    Dpi: 300,
                    Width: targetWidthPx,
                    WithAnnotations: true,
                    WithFormFill: true,
                    WithAspectRatio: true,
                    Rotation: PdfRotation.Rotate0,
                    AntiAliasing: PdfAntiAliasing.All,
                    BackgroundColor: SKColors.White
                );

                using var image = Conversion.ToImage(stream, page: pageIndex, options: options);
                // The bitmap and the encoded data are both disposed; only the copied managed array
                // leaves the method.
                using var encoded = image.Encode(SKEncodedImageFormat.Png, 90);
                return encoded?.ToArray();
            }
            catch
            {
                return (byte[]?)null;
            }
        });
    }
}
