using ImageMagick;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Lada.Framework.Infrastructures.Services.Ai;
using Lada.Framework.Infrastructures.Services.TextExtraction;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// What the server made of a slip upload, ready to send to the vendor — or the reason it could not.
/// A rejected file is Parts = [] with a sentence in Error.
/// </summary>
public sealed record SlipFileParts(IReadOnlyList<LlmContentPart> Parts, IReadOnlyList<string> Warnings, string? Error)
{
    /// <summary>
    /// Warnings are empty on rejection, so a caller only needs Error to tell the outcome apart.
    /// </summary>
    public static SlipFileParts Rejected(string error) => new(Array.Empty<LlmContentPart>(), Array.Empty<string>(), error);
}

/// <summary>
/// Converts an uploaded slip — a raw image, an HEIC photo or a PDF — into the parts that go to a vendor as one
/// user turn, and reports what the original bytes were (Detect / Sha256Hex). Pure functions: no repository,
/// no HTTP, no disk. On Anthropic a PDF of at most 5 pages is sent as the original document; otherwise its
/// first pages are rasterised and sent as images.
/// </summary>
public static class MaintenanceSlipFiles
{
    /// <summary>The most pages of a slip PDF that are read.</summary>
    public const int MaxPdfPages = 5;

    /// <summary>DPI a slip PDF page is rasterised at.</summary>
    public const int PdfRenderDpi = 200;

    /// <summary>Upper bound on the pixel surface of one rendered PDF page.</summary>
    private const long PdfRenderMaxPixels = 8000000L;

    /// <summary>Shown to the driver for a file that is neither a readable image nor a PDF.</summary>
    public const string UnreadableFileMessage = "Tệp không phải ảnh (JPG, PNG, WebP, HEIC) hay PDF đọc được.";

    /// <summary>Shown for a PDF that is broken or password-protected.</summary>
    public const string UnreadablePdfMessage = "Không mở được tệp PDF — tệp có thể hỏng hoặc có mật khẩu.";

    /// <summary>Shown for an HEIC photo that could not be converted.</summary>
    public const string UnreadableHeicMessage = "Không đọc được ảnh HEIC của iPhone — hãy chụp lại ở định dạng JPG (Cài đặt › Camera › Định dạng › Tương thích nhất) rồi tải lại.";

    /// <summary>The PDF magic bytes.</summary>
    private static readonly byte[] PdfSignature = "%PDF"u8.ToArray();

    /// <summary>ISO-BMFF major brands that mark an HEIF/HEIC image.</summary>
    private static readonly HashSet<string> HeifBrands = new(StringComparer.Ordinal)
    {
        "heic",
        "heix",
        "hevc",
        "hevx",
        "heim",
        "heis",
        "mif1",
        "msf1"
    };

    public static string Sha256Hex(byte[] bytes) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// Decides which kind a slip is from its own bytes, never the extension. Fewer than 12 bytes is Unknown.
    /// The HEIF brand test stands before the image fallback.
    /// </summary>
    public static SlipFileKind Detect(byte[] bytes)
    {
        // Twelve bytes covers the 4-byte size, the "ftyp" tag at offset 4 and the 4-byte brand at
        // offset 8, so the index reads below stay in range.
        if (bytes == null || bytes.Length < 12)
        {
            return SlipFileKind.Unknown;
        }

        if (bytes.AsSpan(0, PdfSignature.Length).SequenceEqual(PdfSignature))
        {
            return SlipFileKind.Pdf;
        }

        // The ftyp box at offset 4, followed by the major brand.
        if (bytes[4] == 'f' && bytes[5] == 't' && bytes[6] == 'y' && bytes[7] == 'p' && HeifBrands.Contains(Encoding.ASCII.GetString(bytes, 8, 4)))
        {
            return SlipFileKind.Heic;
        }

        return SlipFileKind.Image;
    }

    /// <summary>
    /// Converts a slip of any kind into content parts. A bad file is answered with Rejected rather than an exception.
    /// </summary>
    public static SlipFileParts Build(byte[] bytes, string providerType, int maxImageEdge, IPdfRenderer pdfRenderer)
    {
        if (bytes == null)
            throw new ArgumentNullException(nameof(bytes));
        ArgumentNullException.ThrowIfNull(pdfRenderer);
        switch (Detect(bytes))
        {
            case SlipFileKind.Pdf:
                return BuildPdf(bytes, providerType, maxImageEdge, pdfRenderer);
            case SlipFileKind.Heic:
                {
                    var jpeg = HeicToJpeg(bytes);
                    return jpeg != null ? BuildImage(jpeg, maxImageEdge) : SlipFileParts.Rejected(UnreadableHeicMessage);
                }
            case SlipFileKind.Image:
                return BuildImage(bytes, maxImageEdge);
            default:
                return SlipFileParts.Rejected(UnreadableFileMessage);
        }
    }

    /// <summary>
    /// Converts an HEIC/HEIF photo into upright JPEG bytes for the ordinary image path, or null when it cannot
    /// be decoded or declares more than 100 megapixels.
    /// </summary>
    internal static byte[] HeicToJpeg(byte[] bytes)
    {
        try
        {
            // Read the header first so an oversized declaration is rejected before decoding.
            var header = new MagickImageInfo(bytes);
            // The cast to long keeps the product from overflowing int; for example, 12000 x 9000
            // is 108,000,000 pixels, which is over the limit and rejected.
            if ((long) header.Width * header.Height > 100_000_000L)
            {
                return null;
            }
            using var image = new MagickImage(bytes);
            // Orientation is applied to the pixels before re-encoding, so the JPEG shows upright
            // without relying on its orientation tag.
            image.AutoOrient();
            image.Format = MagickFormat.Jpeg;
            image.Quality = 92;
            return image.ToByteArray();
        }
        catch (MagickException)
        {
            return null;
        }
    }

    private static SlipFileParts BuildImage(byte[] bytes, int maxImageEdge)
    {
        try
        {
            var (data, mime) = LlmImagePreparer.Prepare(bytes, maxImageEdge);
            return new SlipFileParts(new LlmContentPart[] { new LlmImagePart(data, mime) }, Array.Empty<string>(), null);
        }
        catch (InvalidDataException)
        {
            return SlipFileParts.Rejected(UnreadableFileMessage);
        }
    }

    private static SlipFileParts BuildPdf(byte[] bytes, string providerType, int maxImageEdge, IPdfRenderer pdfRenderer)
    {
        int pageCount;
        try
        {
            // Opening the PDF only to count pages also serves as the validity check, and any
            // failure here, including a password prompt, maps to the PDF message.
            using var reader = PdfPigTextLayerReader.Open(bytes);
            pageCount = reader.PageCount;
        }
        catch (Exception)
        {
            return SlipFileParts.Rejected(UnreadablePdfMessage);
        }
        if (pageCount <= 0)
        {
            // A PDF with zero pages is the same dead end as one that will not open.
            return SlipFileParts.Rejected(UnreadablePdfMessage);
        }
        var warnings = new List<string>();
        if (pageCount > MaxPdfPages)
        {
            warnings.Add($"Tài liệu có {pageCount} trang, chỉ đọc {MaxPdfPages} trang đầu.");
        }
        // A document part is sent only when the whole file fits within the page limit; a longer
        // PDF on Anthropic also goes down the rasterised path, capped at the first five pages.
        if (LlmProviderTypes.IsAnthropic(providerType) && pageCount <= MaxPdfPages)
        {
            return new SlipFileParts(
                new LlmContentPart[] { new LlmDocumentPart(bytes, "application/pdf", "phieu-bao-duong.pdf") },
                warnings,
                null);
        }
        IReadOnlyCollection<RenderedPage> pages;
        try
        {
            // Page numbers are 1-based, so a 7-page PDF asks for pages 1 to 5.
            pages = pdfRenderer.Render(bytes, Enumerable.Range(1, Math.Min(pageCount, MaxPdfPages)).ToList(), PdfRenderDpi, PdfRenderMaxPixels, false);
        }
        catch (Exception)
        {
            // Whatever the renderer could not make of it gets the same driver-facing sentence.
            return SlipFileParts.Rejected(UnreadablePdfMessage);
        }
        var parts = new List<LlmContentPart>();
        // Pages are sorted by number because the renderer's collection has no guaranteed order,
        // and the AI should read the pages in sequence.
        foreach (var page in pages.OrderBy(p => p.PageNumber))
        {
            try
            {
                var (data, mime) = LlmImagePreparer.Prepare(page.PngBytes, maxImageEdge);
                parts.Add(new LlmImagePart(data, mime));
            }
            catch (InvalidDataException)
            {
                // One bad page is skipped with a warning so that the remaining pages still go
                // through.
                warnings.Add($"Trang {page.PageNumber} không dựng được thành ảnh, đã bỏ qua.");
            }
        }
        // If every page failed, the slip is rejected instead of sending an empty turn.
        if (parts.Count == 0)
        {
            return SlipFileParts.Rejected(UnreadablePdfMessage);
        }
        return new SlipFileParts(parts, warnings, null);
    }
}
