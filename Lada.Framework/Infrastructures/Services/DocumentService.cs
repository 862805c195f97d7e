/*
 * Accepts an uploaded PDF, Word or Excel file, checks it, stores it through MediaStorage and can
 * record it as a Media row. ProcessDocumentAsync rejects empty or oversized uploads and maps the
 * extension to a format. It requires that format to equal the one asked for, unless Unknown was
 * asked, and compares the leading bytes with the extension before writing under documents/<type>.
 * ProcessAndSaveAsync runs that and, on success with SaveToDatabase set, inserts a Media row
 * pointing at the stored path.
 */
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.Models.Media;
using Lada.Framework.DTO.Results.Media;
using Lada.Framework.Infrastructures.AppSettings;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Lada.Framework.Infrastructures.Services;

public class DocumentService : IDocumentService
{
    private static readonly byte[] PdfSignature = "%PDF"u8.ToArray();
    // .docx and .xlsx are zip packages.
    private static readonly byte[] ZipSignature = [0x50, 0x4B, 0x03, 0x04];
    // .doc and .xls are OLE compound files.
    private static readonly byte[] OleSignature = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    /// <summary>
    /// Optional: when absent, ProcessAndSaveAsync returns an Error result for any request that asks
    /// to save to the database.
    /// </summary>
    private readonly IRepository<Media>? _mediaRepository;
    private readonly MediaStorage _storage;

    public DocumentService(IOptions<MediaProcessingSettings> settings, IRepository<Media>? mediaRepository = null,
        IAppConfigService? appConfigService = null)
    {
        _mediaRepository = mediaRepository;
        _storage = new MediaStorage(settings.Value, appConfigService);
    }

    public async Task<DocumentProcessResult> ProcessDocumentAsync(IFormFile file, DocumentType documentType, DocumentFormat documentFormat)
    {
        if (file == null || file.Length == 0)
            return new DocumentProcessResult { Result = Result.Invalid, Message = "Không có file được upload" };
        // The limit shown in the message uses integer division, so 10485760 bytes reads as 10 MB.
        if (file.Length > _storage.MaxFileSizeBytes)
            return new DocumentProcessResult { Result = Result.Invalid, Message = $"File vượt quá dung lượng cho phép ({_storage.MaxFileSizeBytes / 1024 / 1024} MB)" };

        // Lower-casing lets ".PDF" or ".Docx" match the format table and the signature check.
        var extension = Path.GetExtension(file.FileName ?? string.Empty).ToLowerInvariant();
        var format = FormatOfExtension(extension);
        if (format == DocumentFormat.Unknown)
            return new DocumentProcessResult { Result = Result.Invalid, Message = "Định dạng tài liệu không được hỗ trợ (chỉ nhận PDF, Word, Excel)" };
        // Asking for DocumentFormat.Unknown accepts any of the three formats.
        if (documentFormat != DocumentFormat.Unknown && documentFormat != format)
            return new DocumentProcessResult { Result = Result.Invalid, Message = $"Tài liệu phải ở định dạng {documentFormat}" };

        byte[] content;
        using (var memory = new MemoryStream())
        {
            await file.CopyToAsync(memory);
            content = memory.ToArray();
        }
        // The content must match the extension, so a renamed file is not stored as a document.
        if (!ContentMatches(format, extension, content))
            return new DocumentProcessResult { Result = Result.Invalid, Message = "Nội dung tệp không đúng định dạng tài liệu" };

        // The folder is the DocumentType name in lower case, under documents/.
        var systemPath = MediaStorage.NewSystemPath("documents/" + documentType.ToString().ToLowerInvariant(), extension);
        try
        {
            await _storage.WriteAsync(systemPath, content);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new DocumentProcessResult { Result = Result.Error, Message = "Không lưu được tài liệu: " + ex.Message };
        }

        return new DocumentProcessResult
        {
            Result = Result.Success,
            Message = "Lưu tài liệu thành công",
            SystemPath = systemPath,
            Url = await _storage.UrlAsync(systemPath),
            FileName = file.FileName,
            FileSize = content.LongLength,
            Format = format
        };
    }

    public async Task<DocumentProcessResult> ProcessAndSaveAsync(IFormFile file, DocumentSaveOptions options)
    {
        // A null options object falls back to defaults, which then drive the type, the format and
        // whether a row is saved.
        options ??= new DocumentSaveOptions();
        var result = await ProcessDocumentAsync(file, options.DocumentType, options.DocumentFormat);
        // A failed check, or a call without SaveToDatabase, returns the processing result
        // unchanged, with MediaId unset.
        if (result.Result != Result.Success || !options.SaveToDatabase) return result;
        if (_mediaRepository == null)
            return new DocumentProcessResult { Result = Result.Error, Message = "Không lưu được thông tin media" };

        var now = DateTimeOffset.Now;
        var media = new Media
        {
            Id = Guid.NewGuid(),
            SystemPath = result.SystemPath,
            AltText = options.AltText,
            Caption = options.Caption,
            DisplayOrder = options.DisplayOrder,
            OrderTrackId = Guid.Empty,
            CreatedTime = now,
            UpdatedTime = now,
            CreatedBy = options.CreatedBy,
            CreatedByUserName = options.CreatedByUserName,
            UpdatedBy = options.UpdatedBy,
            UpdatedByUserName = options.UpdatedByUserName
        };
        await _mediaRepository.InsertAsync(media);
        // MediaId is filled only after the row has been inserted.
        result.MediaId = media.Id;
        return result;
    }

    public Task<string> GetUrlBySystemPath(string? systemPath) => _storage.UrlAsync(systemPath);

    private static DocumentFormat FormatOfExtension(string extension) => extension switch
    {
        ".pdf" => DocumentFormat.PDF,
        ".doc" or ".docx" => DocumentFormat.Word,
        ".xls" or ".xlsx" => DocumentFormat.Excel,
        _ => DocumentFormat.Unknown
    };

    /// <summary>
    /// Extensions ending in 'x' (.docx, .xlsx) must start with the zip header, and .doc or .xls
    /// with the OLE header. So a .docx renamed to .doc fails, and content shorter than the
    /// signature never matches.
    /// </summary>
    private static bool ContentMatches(DocumentFormat format, string extension, byte[] content)
    {
        var span = content.AsSpan();
        return format switch
        {
            DocumentFormat.PDF => span.StartsWith(PdfSignature),
            DocumentFormat.Word or DocumentFormat.Excel => extension.EndsWith('x') ? span.StartsWith(ZipSignature) : span.StartsWith(OleSignature),
            _ => false
        };
    }
}
