namespace Lada.Framework.Infrastructures.Services.TextExtraction;

/// <summary>One PDF page drawn as a PNG image.</summary>
public sealed record RenderedPage(int PageNumber, byte[] PngBytes, int Width, int Height);

/// <summary>Draws PDF pages as images (for models that read images, not PDFs).</summary>
public interface IPdfRenderer
{
    /// <summary>
    /// The pages asked for (1-based; numbers past the end are skipped) at <paramref name="dpi"/>,
    /// scaled down so no page exceeds <paramref name="maxPixels"/>.
    /// </summary>
    IReadOnlyCollection<RenderedPage> Render(byte[] pdf, IReadOnlyList<int> pageNumbers, int dpi, long maxPixels, bool grayscale);
}
