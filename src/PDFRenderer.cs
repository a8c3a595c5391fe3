using System.Drawing;
using System.IO;
using PDFtoImage;
using SkiaSharp;

namespace ObriZa;

/// <summary>
/// Rasterises PDF pages (PDFium through PDFtoImage) into System.Drawing images, for printing and
/// for PDFs imported as image resources.
/// </summary>
public static class PDFRenderer
{
    /// <summary>pageNumber counts from 1; rendered at 300 dpi.</summary>
    public static Image RenderPage(string pdfFile, int pageNumber)
    {
        using FileStream pdf = File.OpenRead(pdfFile);
        using SKBitmap page = Conversion.ToImage(pdf, pageNumber - 1);
        return ToImage(page);
    }

    public static List<Image> RenderPages(string pdfFile, int dpi)
    {
        using FileStream pdf = File.OpenRead(pdfFile);
        List<Image> images = new();
        foreach (SKBitmap page in Conversion.ToImages(pdf, options: new RenderOptions(Dpi: dpi)))
        {
            using (page)
                images.Add(ToImage(page));
        }
        return images;
    }

    private static Image ToImage(SKBitmap page)
    {
        using SKData png = page.Encode(SKEncodedImageFormat.Png, 100);
        // GDI+ reads from the stream for the image's whole life, so it stays open with it.
        return Image.FromStream(new MemoryStream(png.ToArray()));
    }
}
