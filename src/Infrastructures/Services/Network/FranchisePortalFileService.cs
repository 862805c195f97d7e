/*
 * Uploads, lists and deletes files attached to a franchise portal, keeping file bytes in a storage
 * abstraction and metadata in a repository. An upload is validated for size, detected type and
 * target section, then hashed with SHA-256. PDFs also have their text extracted. The bytes are
 * saved first and the row inserted after, and the saved bytes are removed again if the insert
 * throws. Deletion is refused while a section uses the file as narration audio or a content block
 * in the section topic's published or draft blocks refers to it; otherwise the row is removed
 * before the stored bytes.
 */
using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;
using Lada.Framework.Infrastructures.Services.TextExtraction;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public class FranchisePortalFileService : IFranchisePortalFileService
{
    private const int MaxTitleLength = 256;
    /// <summary>
    /// Caps the whole stored name, including the dot and extension; SafeFileName shortens the base
    /// name to fit.
    /// </summary>
    private const int MaxFileNameLength = 260;
    /// <summary>
    /// Page limit handed to the text extractor, so a long PDF is only partly indexed.
    /// </summary>
    private const int MaxExtractPages = 60;
    /// <summary>
    /// Extracted text longer than this is cut to this many characters before it is stored.
    /// </summary>
    private const int MaxExtractedChars = 500000;
    private const string NotFoundMessage = "Không tìm thấy tệp.";

    private readonly IRepository<FranchisePortalFile> _repository;
    private readonly IRepository<FranchisePortalSection> _sectionRepository;
    private readonly IRepository<Lada.Framework.Data.Domains.Cms.Topic> _topicRepository;
    private readonly IRepository<Lada.Framework.Data.Domains.Cms.TopicBlock> _topicBlockRepository;
    private readonly IFranchisePortalFileStorage _storage;
    private readonly IDocumentTextExtractor _textExtractor;
    private readonly ILogger<FranchisePortalFileService> _logger;

    public FranchisePortalFileService(
        IRepository<FranchisePortalFile> repository,
        IRepository<FranchisePortalSection> sectionRepository,
        IRepository<Lada.Framework.Data.Domains.Cms.Topic> topicRepository,
        IRepository<Lada.Framework.Data.Domains.Cms.TopicBlock> topicBlockRepository,
        IFranchisePortalFileStorage storage,
        IDocumentTextExtractor textExtractor,
        ILogger<FranchisePortalFileService> logger)
    {
        _repository = repository;
        _sectionRepository = sectionRepository;
        _topicRepository = topicRepository;
        _topicBlockRepository = topicBlockRepository;
        _storage = storage;
        _textExtractor = textExtractor;
        _logger = logger;
    }

    // ---------------------------------------------------------------- tải lên (CL s4 W§9.2)

    public async Task<FranchisePortalFileResult> UploadAsync(
        FranchisePortalFileUpload upload,
        FranchisePortalActor actor,
        CancellationToken cancellationToken = default)
    {
        // The null-conditional sends a null upload, null content or a zero or negative length here
        // before any size or type rule runs.
        if (upload?.Content is null || upload.Length <= 0)
        {
            return FranchisePortalFileResult.Invalid("Chưa chọn tệp.");
        }

        // Giới hạn cỡ chạy ở server — client lọc chỉ là UX.
        long maxBytes = FranchisePortalFileRules.MaxBytes(upload.Kind);
        if (upload.Length > maxBytes)
        {
            // Integer division rounds the shown limit down to whole megabytes: 10,485,760 bytes
            // shows as 10.
            return FranchisePortalFileResult.Invalid($"Tệp vượt quá {maxBytes / (1024 * 1024)} MB.");
        }

        (FranchisePortalFileType? fileType, string? declaredError) = FranchisePortalFileRules.Detect(
            upload.Kind, upload.FileName, upload.Content);
        // Detect yields either a type or an error message; a null type means the message is
        // present.
        if (fileType is null)
        {
            return FranchisePortalFileResult.Invalid(declaredError!);
        }

        // A null SectionId skips this check and leaves the file unattached to any section.
        if (upload.SectionId is not null)
        {
            bool sectionExists = await _sectionRepository.Query()
                .AnyAsync(s => s.Id == upload.SectionId.Value);
            if (!sectionExists)
            {
                return FranchisePortalFileResult.Invalid("Không tìm thấy mục cổng để gắn tệp.");
            }
        }

        // The stored name takes the detected extension, not the one the client sent.
        string safeName = SafeFileName(upload.FileName, fileType.Extension);
        // A blank title falls back to the sanitized base name. The length check runs on this final
        // value, trimmed or derived.
        string title = TrimToNull(upload.Title) ?? Path.GetFileNameWithoutExtension(safeName);
        if (title.Length > MaxTitleLength)
        {
            return FranchisePortalFileResult.Invalid($"Tiêu đề tệp tối đa {MaxTitleLength} ký tự.");
        }

        // Rewinds so the hash covers the whole stream whatever read it before. The result is 64
        // lowercase hex characters.
        upload.Content.Position = 0;
        string sha256 = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(
            upload.Content, cancellationToken)).ToLowerInvariant();

        // Only PDFs are extracted. Extraction failures come back as null, so the upload still goes
        // on.
        string? extractedText = fileType.Extension == "pdf"
            ? await ExtractTextAsync(upload.Content, safeName, cancellationToken)
            : null;

        // Next position is one past the highest SortOrder among files with the same SectionId; a
        // section with no files yields 0 + 1 = 1.
        int sortOrder = (await _repository.Query()
            .Where(f => f.SectionId == upload.SectionId)
            .MaxAsync(f => (int?)f.SortOrder) ?? 0) + 1;

        string storagePath;
        try
        {
            // Hashing and extraction have moved the stream to its end, so it is rewound again
            // before saving.
            upload.Content.Position = 0;
            storagePath = await _storage.SaveAsync(upload.Content, fileType.Extension, cancellationToken);
        }
        catch (FranchisePortalStorageException ex)
        {
            // Only storage errors become an Invalid result; any other exception propagates.
            return FranchisePortalFileResult.Invalid(ex.Message);
        }

        // One timestamp serves as both created and updated time, so a new row shows them equal.
        DateTimeOffset now = DateTimeHelper.CurrentTime();
        var entity = new FranchisePortalFile
        {
            Kind = upload.Kind,
            SectionId = upload.SectionId,
            Title = title,
            FileName = safeName,
            StoragePath = storagePath,
            ContentType = fileType.ContentType,
            SizeBytes = upload.Length,
            Sha256 = sha256,
            ExtractedText = extractedText,
            SortOrder = sortOrder,
            CreatedTime = now,
            CreatedBy = actor.UserId,
            CreatedByUserName = actor.UserName,
            UpdatedTime = now,
            UpdatedBy = actor.UserId,
            UpdatedByUserName = actor.UserName,
        };

        try
        {
            await _repository.InsertAsync(entity);
        }
        catch (Exception)
        {
            // Removes the just-saved bytes so a failed insert leaves no stored file without a row.
            // Cleanup errors are only logged, so the original exception is what gets rethrown.
            await TryDeletePhysicalAsync(storagePath);
            throw;
        }

        return FranchisePortalFileResult.Ok(ToItem(entity));
    }

    // ---------------------------------------------------------------- danh sách (CL s4 W§9.2)

    public async Task<List<FranchisePortalFileItem>> ListAsync(int? sectionId)
    {
        // Read-only query without tracking; a null sectionId lists files from every section.
        IQueryable<FranchisePortalFile> query = _repository.Query().AsNoTracking();
        if (sectionId is not null)
        {
            query = query.Where(f => f.SectionId == sectionId.Value);
        }

        // Id breaks ties between equal SortOrder values so the order is stable across calls.
        List<FranchisePortalFileItem> items = await query
            .OrderBy(f => f.SectionId)
            .ThenBy(f => f.SortOrder)
            .ThenBy(f => f.Id)
            .Select(f => new FranchisePortalFileItem
            {
                Id = f.Id,
                Kind = f.Kind,
                SectionId = f.SectionId,
                Title = f.Title,
                FileName = f.FileName,
                ContentType = f.ContentType,
                SizeBytes = f.SizeBytes,
                Sha256 = f.Sha256,
                HasExtractedText = f.ExtractedText != null,
                SortOrder = f.SortOrder,
                UploadedBy = f.CreatedBy,
                UploadedByUserName = f.CreatedByUserName,
                UploadedAt = f.CreatedTime,
            })
            .ToListAsync();

        // KindName is filled in memory after the query because the enum description lookup is a C#
        // call, not part of the SQL projection.
        items.ForEach(i => i.KindName = i.Kind.GetDescription());
        return items;
    }

    // ---------------------------------------------------------------- xoá (CL s4 W§9.3)

    public async Task<FranchisePortalResult> DeleteAsync(int id, FranchisePortalActor actor)
    {
        // Loaded with tracking because the same entity is stamped and then deleted.
        FranchisePortalFile? file = await _repository.Query().FirstOrDefaultAsync(f => f.Id == id);
        if (file is null)
        {
            return FranchisePortalResult.NotFound(NotFoundMessage);
        }

        // Tỏa phụ thuộc (W§9.3 điểm 2): không để sót tham chiếu dẫn chết.
        string? inUse = await _sectionRepository.Query()
            .Where(s => s.NarrationAudioFileId == id)
            .Select(s => (string?)s.Title)
            .FirstOrDefaultAsync();
        // Holds the title of a section that uses this file as narration audio; any such section
        // blocks the delete.
        if (inUse is not null)
        {
            return FranchisePortalResult.Invalid(
                $"Tệp đang là audio thuyết minh của mục '{inUse}' — không xoá được.");
        }

        // Returns a ready-to-show message when a content block still refers to the file, or null
        // when none does.
        string? blockUse = await FindBlockUseAsync(file);
        if (blockUse is not null)
        {
            return FranchisePortalResult.Invalid(blockUse);
        }

        // Records who deleted the file on the tracked entity before it is removed.
        file.UpdatedTime = DateTimeHelper.CurrentTime();
        file.UpdatedBy = actor.UserId;
        file.UpdatedByUserName = actor.UserName;

        await _repository.DeleteAsync(file);
        // The row goes first; if removing the bytes fails, that is only logged and the call still
        // returns Ok.
        await TryDeletePhysicalAsync(file.StoragePath);

        return FranchisePortalResult.Ok(file.Id);
    }

    /// <summary>
    /// Tệp có còn hiện trên cổng (bản đã xuất bản của mục chứa tệp) hay đang được bản đang sửa
    /// của mục đó dùng không.
    /// </summary>
    private async Task<string?> FindBlockUseAsync(FranchisePortalFile file)
    {
        // Only Image or Doc files attached to a section are searched in content blocks; any other
        // file passes this check.
        if (file.SectionId is not int sectionId || file.Kind is not (FranchisePortalFileKind.Image or FranchisePortalFileKind.Doc))
        {
            return null;
        }

        var sectionTopic = await _sectionRepository.Query()
            .AsNoTracking()
            .Where(s => s.Id == sectionId)
            .Select(s => new { s.Title, s.TopicId })
            .FirstOrDefaultAsync();
        // A missing section or a section without a topic means there are no blocks to search.
        if (sectionTopic?.TopicId is not int topicId)
        {
            return null;
        }

        string? publishedJson = await _topicRepository.Query()
            .AsNoTracking()
            .Where(t => t.Id == topicId)
            .Select(t => t.PublishedBlocksJson)
            .FirstOrDefaultAsync();

        IReadOnlyList<Lada.Framework.Data.Domains.Cms.PublishedBlock>? published =
            Lada.Framework.Data.Domains.Cms.PublishedBlocks.TryDeserialize(publishedJson);
        // Published blocks are checked first, so their message wins when both versions use the
        // file. A null from TryDeserialize skips the published check.
        if (published is not null && published.Any(b => UsesFile(b.BlockType, b.Payload, file.Id)))
        {
            return $"Tệp đang hiện trên cổng — nằm trong bản đã xuất bản của mục '{sectionTopic.Title}'. "
                + "Gỡ tệp khỏi khối nội dung, xuất bản lại rồi mới xoá.";
        }

        // Draft payloads are loaded into memory because UsesFile parses them in C#.
        var draftBlocks = await _topicBlockRepository.Query()
            .AsNoTracking()
            .Where(b => b.TopicId == topicId)
            .Select(b => new { b.BlockType, b.Payload })
            .ToListAsync();

        return draftBlocks.Any(b => UsesFile(b.BlockType, b.Payload, file.Id))
            ? $"Tệp đang được một khối trong bản đang sửa của mục '{sectionTopic.Title}' dùng. "
                + "Gỡ tệp khỏi khối, lưu nội dung rồi mới xoá."
            : null;
    }

    private static bool UsesFile(ProductBlockType blockType, string payload, int fileId)
    {
        // Collects every file reference the payload holds for its block type and matches on file
        // id.
        return ProductBlockPayloadValidator
            .CollectFileRefs(blockType, payload)
            .Any(r => r.FileId == fileId);
    }

    // ---------------------------------------------------------------- nội bộ

    /// <summary>
    /// Trích văn bản PDF để chỉ mục — trần trang + trần ký tự, lỗi/PDF hỏng chỉ ghi log và cho
    /// tải lên tiếp (W§9.1: chỉ mục lỗi thì tệp vẫn tải bình thường).
    /// </summary>
    private async Task<string?> ExtractTextAsync(Stream content, string fileName, CancellationToken cancellationToken)
    {
        try
        {
            // Rewinds because hashing has already read the stream to its end.
            content.Position = 0;
            var result = await _textExtractor.ExtractAsync(content, fileName,
                new Lada.Framework.DTO.TextExtraction.TextExtractionOptions { MaxPages = MaxExtractPages }, cancellationToken);

            // No text, for example from a scanned PDF, is logged with the extractor's message and
            // stored as null.
            if (!result.HasText)
            {
                _logger.LogWarning("Cổng nhượng quyền: không trích được văn bản từ PDF {FileName} — {Message}",
                    fileName, result.Message);

                return null;
            }

            // Example: 600,000 characters of text keep only the first 500,000.
            return result.Text.Length > MaxExtractedChars ? result.Text[..MaxExtractedChars] : result.Text;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation still propagates; every other error is logged and treated as having no
            // text.
            _logger.LogWarning(ex, "Cổng nhượng quyền: lỗi khi trích văn bản từ PDF {FileName}", fileName);
            return null;
        }
    }

    /// <summary>Xoá tệp riêng tư — lỗi chỉ ghi log: tệp (nếu còn) cần dọn tay — không để lỗi
    /// I/O chặn phản hồi.</summary>
    private async Task TryDeletePhysicalAsync(string storagePath)
    {
        try
        {
            await _storage.DeleteAsync(storagePath);
        }
        catch (Exception ex)
        {
            // Swallowed so that a storage error cannot replace the caller's result or its original
            // exception.
            _logger.LogWarning(ex, "Cổng nhượng quyền: không xoá được tệp riêng tư {StoragePath} — cần dọn tay", storagePath);
        }
    }

    /// <summary>Chỉ giữ phần tên (bỏ thư mục từ trình duyệt), bỏ ký tự điều khiển — tên lưu đã tự
    /// sinh nên không dùng tên gốc làm đường dẫn (chống path traversal).</summary>
    private static string SafeFileName(string fileName, string extension)
    {
        // Backslashes become slashes so both path styles split: "C:\docs\plan.pdf" gives
        // "plan.pdf" and then "plan". A null name becomes empty.
        string baseName = Path.GetFileNameWithoutExtension((fileName ?? string.Empty)
            .Replace('\\', '/').Split('/').Last());

        // Removes control characters and outer whitespace; the result may end up empty.
        baseName = new string(baseName.Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (baseName.Length == 0)
        {
            // Fallback base name used when nothing usable is left.
            baseName = "tep";
        }

        // Room for the dot and extension: with "pdf", 260 - 3 - 1 = 256 characters of base name.
        int maxBaseLength = MaxFileNameLength - extension.Length - 1;
        if (baseName.Length > maxBaseLength)
        {
            baseName = baseName[..maxBaseLength];
        }

        return baseName + "." + extension;
    }

    /// <summary>
    /// Same fields as the ListAsync projection, but KindName is set here directly because this
    /// mapping runs in memory.
    /// </summary>
    private static FranchisePortalFileItem ToItem(FranchisePortalFile x) => new()
    {
        Id = x.Id,
        Kind = x.Kind,
        KindName = x.Kind.GetDescription(),
        SectionId = x.SectionId,
        Title = x.Title,
        FileName = x.FileName,
        ContentType = x.ContentType,
        SizeBytes = x.SizeBytes,
        Sha256 = x.Sha256,
        HasExtractedText = x.ExtractedText is not null,
        SortOrder = x.SortOrder,
        UploadedBy = x.CreatedBy,
        UploadedByUserName = x.CreatedByUserName,
        UploadedAt = x.CreatedTime,
    };

    /// <summary>
    /// Whitespace-only or null input becomes null, so callers can apply a fallback with ??.
    /// </summary>
    private static string? TrimToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
