using UglyToad.PdfPig;

namespace Lada.Framework.Infrastructures.Services.TextExtraction;

/// <summary>The text layer of a PDF, page by page (PdfPig). Opening fails on a damaged or locked file.</summary>
public sealed class PdfPigTextLayerReader : IDisposable
{
    private readonly PdfDocument _document;

    private PdfPigTextLayerReader(PdfDocument document) => _document = document;

    public static PdfPigTextLayerReader Open(byte[] bytes) => new(PdfDocument.Open(bytes));

    public int PageCount => _document.NumberOfPages;

    /// <summary>The text of a page (1-based), words joined by spaces in reading order.</summary>
    public string ReadPage(int pageNumber)
    {
        var page = _document.GetPage(pageNumber);
        return string.Join(" ", page.GetWords().Select(w => w.Text));
    }

    public void Dispose() => _document.Dispose();
}
