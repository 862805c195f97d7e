using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

/// <summary>Dịch vụ tệp đính kèm bài viết Nội bộ: tải lên (quyền bài + loại/dung lượng) / xoá (chặn khi tệp còn dùng trong khối nội dung hoặc bài đã đăng).</summary>
public class InternalNewsFileService : IInternalNewsFileService
{
    private readonly IRepository<InternalNewsFile> _files;
    private readonly IRepository<InternalNewsPost> _posts;
    private readonly IRepository<InternalNewsBlock> _blocks;
    private readonly IViewerContextBuilder _contexts;
    private readonly IInternalNewsFileStorage _storage;
    private readonly ILogger<InternalNewsFileService> _logger;

    public InternalNewsFileService(
        IRepository<InternalNewsFile> files,
        IRepository<InternalNewsPost> posts,
        IRepository<InternalNewsBlock> blocks,
        IViewerContextBuilder contexts,
        IInternalNewsFileStorage storage,
        ILogger<InternalNewsFileService> logger)
    {
        _files = files;
        _posts = posts;
        _blocks = blocks;
        _contexts = contexts;
        _storage = storage;
        _logger = logger;
    }

    /// <summary>
    /// Checks run cheapest-first with no side effects: empty input, then post permission, size,
    /// type and name; only after all pass is anything written to storage.
    /// </summary>
    public async Task<InternalNewsFileResult> UploadAsync(InternalNewsFileUpload upload, InternalNewsActor actor, CancellationToken cancellationToken = default)
    {
        if (upload?.Content == null || upload.Length <= 0)
        {
            return InternalNewsFileResult.Invalid("Chưa chọn tệp.");
        }

        // Không có quyền quản lý bài → coi như không tồn tại.
        if (!await CanManagePostAsync(upload.PostId, actor))
        {
            return InternalNewsFileResult.NotFound("Không tìm thấy bài hoặc tệp.");
        }

        // Tối đa theo loại: PDF/Word 30MB, Video 300MB.
        var maxBytes = InternalNewsFileRules.MaxBytes(upload.Kind);
        // Size is checked against the declared Length before the content stream is inspected by
        // Detect.
        if (upload.Length > maxBytes)
        {
            return InternalNewsFileResult.Invalid($"Tệp vượt quá {maxBytes / (1024 * 1024)} MB.");
        }

        // Xác thực kiểu file theo loại tệp.
        var (type, error) = InternalNewsFileRules.Detect(upload.Kind, upload.FileName, upload.Content);
        // Detect returns a null type on failure; the fallback message covers a null error as well.
        if (type == null)
        {
            return InternalNewsFileResult.Invalid(error ?? "Tệp không hợp lệ.");
        }

        // GetFileName drops any directory part of the client name; this name is only stored, while
        // the stored file's path comes from the storage layer.
        var fileName = Path.GetFileName(upload.FileName ?? string.Empty).Trim();
        if (fileName.Length > InternalNewsFileRules.MaxFileNameLength)
        {
            // Keeps the last MaxFileNameLength characters so the extension survives; for example,
            // a 300-character name keeps its final 260.
            fileName = fileName[^InternalNewsFileRules.MaxFileNameLength..];
        }

        var title = string.IsNullOrWhiteSpace(upload.Title)
            ? Path.GetFileNameWithoutExtension(fileName)
            : upload.Title!.Trim();
        // A title can still be blank here, for example when the file name is only an extension;
        // the kind's description is then used instead.
        if (string.IsNullOrWhiteSpace(title)) title = upload.Kind.GetDescription();
        if (title.Length > InternalNewsFileRules.MaxTitleLength)
        {
            title = title[..InternalNewsFileRules.MaxTitleLength];
        }

        string storagePath;
        string url;
        try
        {
            (storagePath, url) = await _storage.SaveAsync(upload.Content, type.Extension, cancellationToken);
        }
        catch (InternalNewsStorageException ex)
        {
            return InternalNewsFileResult.Invalid(ex.Message);
        }

        var now = DateTimeHelper.CurrentTime();
        var file = new InternalNewsFile
        {
            PostId = upload.PostId,
            Kind = upload.Kind,
            Title = title,
            FileName = fileName,
            ContentType = type.ContentType,
            SizeBytes = upload.Length,
            StoragePath = storagePath,
            Url = url,
            CreatedTime = now,
            UpdatedTime = now,
            CreatedBy = actor.UserId,
            CreatedByUserName = actor.UserName,
            UpdatedBy = actor.UserId,
            UpdatedByUserName = actor.UserName
        };

        // The file is written before its row. If the insert fails, the file just written is
        // removed so nothing points to it and it isn't left behind.
        try
        {
            await _files.InsertAsync(file);
        }
        catch (Exception ex)
        {
            // Ghi file vật lý trước rồi mới lưu dòng dữ liệu: lỗi DB thì dọn tệp vừa ghi (best-effort) để không thành mồ côi.
            _logger.LogError(ex, "[InternalNews] Ghi dòng tệp lỗi — dọn tệp vừa ghi {StoragePath}", storagePath);
            await TryDeletePhysicalAsync(storagePath);
            return InternalNewsFileResult.Invalid("Không lưu được tệp, vui lòng thử lại.");
        }

        return new InternalNewsFileResult
        {
            Result = Result.Success,
            Id = file.Id,
            Url = file.Url,
            File = file.ToItem(),
            Message = "Đã tải tệp lên"
        };
    }

    public async Task<InternalNewsFileResult> DeleteAsync(int fileId, InternalNewsActor actor)
    {
        // Ids of zero or less skip the query and end up as "not found".
        var file = fileId > 0
            ? await _files.Query().FirstOrDefaultAsync(f => f.Id == fileId)
            : null;

        // Không có quyền quản lý bài: cùng kiểu "không tìm thấy".
        if (file == null || !await CanManagePostAsync(file.PostId, actor))
        {
            return InternalNewsFileResult.NotFound("Không tìm thấy bài hoặc tệp.");
        }

        // Kiểm tra tệp còn được dùng TRƯỚC khi xoá.
        var usage = await FindUsageAsync(file);

        // Deletion is blocked while any draft block or the published version still refers to the
        // file, so neither one is left with a dangling file reference.
        if (usage != null)
        {
            return InternalNewsFileResult.Invalid(usage);
        }

        // Dọn tệp vật lý trước (đuôi mồ côi chấp nhận được; DB không trỏ file thiếu).
        try
        {
            // The physical file is deleted before the row. If the disk delete fails, the row stays
            // and the user can retry; if the row delete fails afterwards, the row points to a
            // missing file.
            await _storage.DeleteAsync(file.StoragePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InternalNewsStorageException)
        {
            _logger.LogError(ex, "[InternalNews] Không xoá được tệp {StoragePath} trên đĩa", file.StoragePath);
            return InternalNewsFileResult.Invalid("Không xoá được tệp trên máy chủ — vui lòng thử lại.");
        }

        file.UpdatedTime = DateTimeHelper.CurrentTime();
        file.UpdatedBy = actor.UserId;
        file.UpdatedByUserName = actor.UserName;
        await _files.DeleteAsync(file);

        return new InternalNewsFileResult
        {
            Result = Result.Success,
            Id = file.Id,
            Message = "Đã xoá tệp"
        };
    }

    /// <summary>Người dùng có quyền quản lý bài hay không (bài không tồn tại ⇒ false).</summary>
    private async Task<bool> CanManagePostAsync(int postId, InternalNewsActor actor)
    {
        // Returns false for a missing post, a non-positive id or a publisher scope without manage
        // rights, which is what gives both callers their uniform "not found".
        if (postId <= 0) return false;
        var scope = await _contexts.BuildPublisherScopeAsync(actor.UserId, actor.UserName);
        if (!scope.CanManage) return false;
        var post = await _posts.Query().FirstOrDefaultAsync(p => p.Id == postId);
        return post != null && InternalNewsPostAccess.CanManagePost(post, scope);
    }

    /// <summary>Tệp đang có trong khối nội dung hoặc trong bản đã đăng của bài → trả lý do chặn xoá; không dùng → null.</summary>
    private async Task<string?> FindUsageAsync(InternalNewsFile file)
    {
        // Khối nội dung: CollectFileRefs (khớp ref.FileId).
        var blocksJson = await _blocks.Query()
            .Where(b => b.PostId == file.PostId)
            .OrderBy(b => b.SortOrder)
            .Select(b => new { b.BlockType, b.Payload, b.SortOrder })
            .ToListAsync();

        // i follows SortOrder, so the 1-based block number in the message matches the order of the
        // blocks in the post.
        for (var i = 0; i < blocksJson.Count; i++)
        {
            var refs = ProductBlockPayloadValidator.CollectFileRefs(blocksJson[i].BlockType, blocksJson[i].Payload);
            if (refs.Any(r => r.FileId == file.Id))
            {
                return $"Tệp đang dùng ở khối nội dung thứ {i + 1} — gỡ khỏi khối và lưu nội dung trước khi xoá tệp.";
            }
        }

        // Bản đã đăng: các khối đã công bố của bài.
        var publishedJson = await _posts.Query()
            .Where(p => p.Id == file.PostId)
            .Select(p => p.PublishedBlocksJson)
            .FirstOrDefaultAsync();
        // Missing or unreadable published JSON counts as no published blocks, so it never blocks
        // deletion.
        var published = PublishedBlocks.TryDeserialize(publishedJson) ?? [];

        return published.Any(b => ProductBlockPayloadValidator.CollectFileRefs(b.BlockType, b.Payload).Any(r => r.FileId == file.Id))
            ? "Tệp đang có trong bài đã đăng — đăng lại bài không có tệp này (hoặc thu hồi bài) trước khi xoá."
            : null;
    }

    /// <summary>
    /// Best-effort cleanup: failures are only logged, so the caller's original error result is
    /// returned unchanged.
    /// </summary>
    private async Task TryDeletePhysicalAsync(string storagePath)
    {
        try
        {
            await _storage.DeleteAsync(storagePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[InternalNews] Không dọn được tệp mồ côi {StoragePath}", storagePath);
        }
    }
}
