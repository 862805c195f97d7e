/*
 * Turns an uploaded document into plain text, with per-page parts and warnings. The byte overload
 * picks a format (the PDF header first, then the extension) and rejects empty or oversized input.
 * It then dispatches to a reader and turns any exception other than cancellation into a failed
 * result. Finally it cuts the text to MaxChars and records the elapsed time. Everything runs
 * synchronously, so the returned Task is already complete.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Lada.Framework.DTO;
using Lada.Framework.DTO.TextExtraction;
using Microsoft.Extensions.Options;
using OfficeOpenXml;

namespace Lada.Framework.Infrastructures.Services.TextExtraction;

/// <summary>
/// Reads text by file type: the PDF text layer (PdfPig), Word's document.xml, Excel cells
/// (EPPlus), plain text as UTF-8. No OCR: a scanned PDF yields no text and says so.
/// </summary>
public class DocumentTextExtractor : IDocumentTextExtractor
{
    /// <summary>
    /// Supplies MaxFileSizeBytes and DefaultMaxPages.
    /// </summary>
    private readonly TextExtractionSettings _settings;

    public DocumentTextExtractor(IOptions<TextExtractionSettings> settings)
    {
        _settings = settings.Value;
    }

    public async Task<DocumentTextExtractionResult> ExtractAsync(Stream content, string fileName,
        TextExtractionOptions? options = null, CancellationToken cancellationToken = default)
    {
        using var buffer = new MemoryStream();
        // The whole stream is buffered in memory before the size limit is checked.
        await content.CopyToAsync(buffer, cancellationToken);
        return await ExtractAsync(buffer.ToArray(), fileName, options, cancellationToken);
    }

    public Task<DocumentTextExtractionResult> ExtractAsync(byte[] content, string fileName,
        TextExtractionOptions? options = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var watch = Stopwatch.StartNew();
        // Runs before the null check; FormatOf tolerates null content.
        var format = FormatOf(content, fileName);
        DocumentTextExtractionResult result;
        // Emptiness is checked before size. The size message uses whole megabytes by integer
        // division, so a 7.9 MB file over a 5 MB limit shows 7 and 5.
        if (content == null || content.Length == 0)
            result = DocumentTextExtractionResult.Fail(format, "Tệp rỗng.");
        else if (content.LongLength > _settings.MaxFileSizeBytes)
            result = DocumentTextExtractionResult.Fail(format,
                $"Tệp {content.LongLength / 1024 / 1024} MB vượt giới hạn {_settings.MaxFileSizeBytes / 1024 / 1024} MB.");
        else
        {
            try
            {
                // Options.MaxPages overrides the default for PDFs only; the other formats have no
                // page limit.
                result = format switch
                {
                    DocumentTextFormat.Pdf => ReadPdf(content, options?.MaxPages ?? _settings.DefaultMaxPages, cancellationToken),
                    DocumentTextFormat.Docx => Single(format, ReadDocx(content)),
                    DocumentTextFormat.Xlsx => ReadXlsx(content),
                    DocumentTextFormat.PlainText => Single(format, Encoding.UTF8.GetString(content)),
                    _ => DocumentTextExtractionResult.Fail(format, "Định dạng tệp chưa hỗ trợ đọc văn bản."),
                };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Missing parts, broken archives and password protection all end here with one
                // generic message; cancellation is not caught and propagates.
                result = DocumentTextExtractionResult.Fail(format, "Không đọc được nội dung tệp (tệp hỏng hoặc có mật khẩu).");
            }
        }

        // Only successful text is cut, and Pages keep their full text. With MaxChars 1000, a
        // 2500-character text keeps its first 1000 characters and gains a warning.
        if (result.Result == Result.Success && options?.MaxChars is { } max && result.Text.Length > max)
        {
            result.Text = result.Text[..max];
            result.Warnings.Add($"Văn bản dài, chỉ giữ {max} ký tự đầu.");
        }
        result.Elapsed = watch.Elapsed;
        return Task.FromResult(result);
    }

    public static DocumentTextFormat FormatOf(byte[] content, string fileName)
    {
        var extension = Path.GetExtension(fileName ?? string.Empty).ToLowerInvariant();
        // A "%PDF" header wins over the extension, so a PDF named .txt is still read as PDF; every
        // other format goes by extension alone.
        if (content is { Length: >= 4 } && content[0] == '%' && content[1] == 'P' && content[2] == 'D' && content[3] == 'F')
            return DocumentTextFormat.Pdf;
        return extension switch
        {
            ".pdf" => DocumentTextFormat.Pdf,
            ".docx" => DocumentTextFormat.Docx,
            ".xlsx" => DocumentTextFormat.Xlsx,
            ".txt" or ".csv" or ".md" or ".json" or ".xml" or ".html" or ".htm" => DocumentTextFormat.PlainText,
            _ => DocumentTextFormat.Unknown,
        };
    }

    private static DocumentTextExtractionResult ReadPdf(byte[] content, int maxPages, CancellationToken cancellationToken)
    {
        var result = new DocumentTextExtractionResult { Result = Result.Success, Format = DocumentTextFormat.Pdf };
        using var reader = PdfPigTextLayerReader.Open(content);
        // A maxPages of 0 or less reads every page.
        var count = maxPages > 0 ? Math.Min(reader.PageCount, maxPages) : reader.PageCount;
        if (count < reader.PageCount)
            result.Warnings.Add($"Tài liệu có {reader.PageCount} trang, chỉ đọc {count} trang đầu.");
        for (var number = 1; number <= count; number++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Page numbers are 1-based, and cancellation is checked before each page.
            result.Pages.Add(new ExtractedPage { PageNumber = number, Text = reader.ReadPage(number) });
        }
        result.Text = string.Join("\n\n", result.Pages.Select(p => p.Text)).Trim();
        // Result stays Success here; only Message tells the caller that no text layer was found.
        if (!result.HasText)
            result.Message = "PDF không có lớp chữ (bản scan); cần đọc bằng ảnh.";
        return result;
    }

    private static string ReadDocx(byte[] content)
    {
        using var zip = new ZipArchive(new MemoryStream(content), ZipArchiveMode.Read);
        // Only the main body part is read, so headers, footers and footnotes are left out. A zip
        // without that part throws and becomes the generic failure.
        var entry = zip.GetEntry("word/document.xml") ?? throw new InvalidDataException("Không phải tệp Word.");
        using var stream = entry.Open();
        var xml = XDocument.Load(stream);
        XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        // Within each w:p, w:t text is kept, w:tab becomes a tab and w:br a line break; paragraphs
        // are joined with single newlines.
        var paragraphs = xml.Descendants(w + "p")
            .Select(p => string.Concat(p.Descendants().Select(e =>
                e.Name == w + "t" ? e.Value : e.Name == w + "tab" ? "\t" : e.Name == w + "br" ? "\n" : string.Empty)));
        return string.Join("\n", paragraphs).Trim();
    }

    private static DocumentTextExtractionResult ReadXlsx(byte[] content)
    {
        var result = new DocumentTextExtractionResult { Result = Result.Success, Format = DocumentTextFormat.Xlsx };
        using var package = new ExcelPackage(new MemoryStream(content));
        var number = 0;
        // Each worksheet becomes one page, numbered from 1 in workbook order and headed by "# "
        // and the sheet name.
        foreach (var sheet in package.Workbook.Worksheets)
        {
            number++;
            var text = new StringBuilder();
            // A sheet with no used range yields the heading alone.
            if (sheet.Dimension != null)
            {
                for (var row = sheet.Dimension.Start.Row; row <= sheet.Dimension.End.Row; row++)
                {
                    var cells = new List<string>();
                    for (var col = sheet.Dimension.Start.Column; col <= sheet.Dimension.End.Column; col++)
                        cells.Add(sheet.Cells[row, col].Text ?? string.Empty);
                    // Rows whose cells are all empty are skipped, and trailing tabs left by empty
                    // end cells are trimmed.
                    if (cells.Any(c => c.Length > 0)) text.AppendLine(string.Join("\t", cells).TrimEnd());
                }
            }
            result.Pages.Add(new ExtractedPage { PageNumber = number, Text = $"# {sheet.Name}\n{text}".Trim() });
        }
        result.Text = string.Join("\n\n", result.Pages.Select(p => p.Text)).Trim();
        return result;
    }

    /// <summary>
    /// Wraps a one-piece text as a single page 1, trimmed both in Text and in the page.
    /// </summary>
    private static DocumentTextExtractionResult Single(DocumentTextFormat format, string text) => new()
    {
        Result = Result.Success,
        Format = format,
        Text = text.Trim(),
        Pages = { new ExtractedPage { PageNumber = 1, Text = text.Trim() } },
    };
}
