/*
 * Renders chosen PDF pages to PNG images. For each requested page it measures the page at scale 1,
 * picks a scale from the DPI capped by a pixel budget, renders at that scale, and hands the BGRA
 * pixels to Magick.NET to flatten and encode. All the work, including encoding, runs under one
 * static lock.
 */
using Docnet.Core;
using Docnet.Core.Models;
using ImageMagick;

namespace Lada.Framework.Infrastructures.Services.TextExtraction;

/// <summary>PDFium (Docnet) draws the page; Magick.NET turns the BGRA pixels into PNG.</summary>
public sealed class DocnetPdfRenderer : IPdfRenderer
{
    // PDFium's library instance is shared and not safe for calls from several threads.
    private static readonly object Gate = new();
    private const double PointsPerInch = 72d;

    public IReadOnlyCollection<RenderedPage> Render(byte[] pdf, IReadOnlyList<int> pageNumbers, int dpi, long maxPixels, bool grayscale)
    {
        var result = new List<RenderedPage>();
        lock (Gate)
        {
            int pageCount;
            using (var probe = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1d)))
                pageCount = probe.GetPageCount();

            // Duplicates and numbers outside 1..page count are skipped, and pages come back in the
            // order they were first requested.
            foreach (var number in pageNumbers.Distinct().Where(n => n >= 1 && n <= pageCount))
            {
                double scale;
                using (var probe = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1d)))
                using (var page = probe.GetPageReader(number - 1))
                {
                    scale = dpi / PointsPerInch;
                    var pixels = page.GetPageWidth() * scale * page.GetPageHeight() * scale;
                    // A maxPixels of 0 or less means no cap. An A4 page of 595×842 points at 150
                    // dpi is about 1240×1754 ≈ 2.17 M pixels; with a 1,000,000 cap, the scale
                    // shrinks by √(1/2.17) ≈ 0.68, to about 840×1190.
                    if (maxPixels > 0 && pixels > maxPixels) scale *= Math.Sqrt(maxPixels / pixels);
                }

                using var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(scale));
                using var pageReader = reader.GetPageReader(number - 1);
                var width = pageReader.GetPageWidth();
                var height = pageReader.GetPageHeight();
                var bgra = pageReader.GetImage();

                // Width and height are the rendered pixel size, with one byte per channel.
                var settings = new PixelReadSettings((uint)width, (uint)height, StorageType.Char, PixelMapping.BGRA);
                using var image = new MagickImage();
                image.ReadPixels(bgra, settings);
                // PDFium leaves the page background transparent; flatten onto white.
                image.BackgroundColor = MagickColors.White;
                image.Alpha(AlphaAction.Remove);
                if (grayscale) image.Grayscale();
                image.Format = MagickFormat.Png;
                result.Add(new RenderedPage(number, image.ToByteArray(), width, height));
            }
        }
        return result;
    }
}
