/*
 * Accepts multipart uploads of documents and videos attached to an internal news post, and deletes
 * stored files. Every action requires either of two roles. Both upload routes share UploadAsync
 * and differ only in the file kind and the request size cap. The file stream, length, name, post
 * id and optional title go to IInternalNewsFileService together with an actor built from the
 * caller's token. Service results map to 404 when IsNotFound is set, 200 on Success and 400
 * otherwise.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Soldevel.BackEnd.Infrastructures.Services.InternalNews;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.InternalNews;

/// <summary>Upload / xoá file trong bài nội bộ. Nhận file qua multipart form.</summary>
[ApiController]
[Route("api/InternalNewsFile")]
[Authorize]
public class InternalNewsFileController : ControllerBase
{
    // Chọn file là tác vụ giống ghi dữ liệu — dùng quyền tĩnh trực tiếp.
    private const string Roles = "InternalNews.Manage,InternalNews.PublishAll";

    /// <summary>Trần kích thước request tải tài liệu (31 MB, tính cả phần thân multipart bao quanh file).</summary>
    private const long DocumentRequestLimitBytes = 31L * 1024 * 1024;
    /// <summary>
    /// The video cap is 301 × 1024 × 1024 = 315,621,376 bytes, applied both as the request size
    /// limit and as the multipart body limit.
    /// </summary>
    private const long VideoRequestLimitBytes = 301L * 1024 * 1024;

    private readonly IInternalNewsFileService _service;

    public InternalNewsFileController(IInternalNewsFileService service) => _service = service;

    /// <summary>
    /// With a comma-separated Roles value, holding any one of the listed roles is enough.
    /// </summary>
    [HttpPost("{postId:int}/upload-document"), Authorize(Roles = Roles), RequestSizeLimit(DocumentRequestLimitBytes), RequestFormLimits(MultipartBodyLengthLimit = DocumentRequestLimitBytes)]
    public Task<ActionResult<InternalNewsFileResult>> UploadDocument(
        int postId, IFormFile file, [FromForm] string? title, CancellationToken cancellationToken) =>
        UploadAsync(InternalNewsFileKind.Document, postId, file, title, cancellationToken);

    [HttpPost("{postId:int}/upload-video"), Authorize(Roles = Roles), RequestSizeLimit(VideoRequestLimitBytes), RequestFormLimits(MultipartBodyLengthLimit = VideoRequestLimitBytes)]
    public Task<ActionResult<InternalNewsFileResult>> UploadVideo(
        int postId, IFormFile file, [FromForm] string? title, CancellationToken cancellationToken) =>
        UploadAsync(InternalNewsFileKind.Video, postId, file, title, cancellationToken);

    [HttpPost("file/{id:int}/delete"), Authorize(Roles = Roles)]
    public async Task<ActionResult<InternalNewsFileResult>> Delete(int id)
    {
        // The actor comes from the token, and the result follows the same 404, 200 or 400 mapping
        // as uploads.
        var result = await _service.DeleteAsync(id, Actor());
        return result.IsNotFound ? NotFound(result)
            : result.Result == Lada.Framework.DTO.Result.Success ? Ok(result) : BadRequest(result);
    }

    private async Task<ActionResult<InternalNewsFileResult>> UploadAsync(
        InternalNewsFileKind kind, int postId, IFormFile file, string? title, CancellationToken cancellationToken)
    {
        // A missing or empty file is rejected with 400 before any stream is opened or the service
        // is called.
        if (file == null || file.Length <= 0)
            return BadRequest(InternalNewsFileResult.Invalid("Chưa chọn tệp."));

        // The stream is disposed only after the service call completes, so the service has to
        // finish reading it before it returns.
        await using var stream = file.OpenReadStream();
        var upload = new InternalNewsFileUpload(
            stream,
            file.Length,
            file.FileName,
            kind,
            postId,
            title);

        var result = await _service.UploadAsync(upload, Actor(), cancellationToken);
        return result.IsNotFound ? NotFound(result)
            : result.Result == Lada.Framework.DTO.Result.Success ? Ok(result) : BadRequest(result);
    }

    /// <summary>Actor phía server: chi tiết kiểm toán lấy từ token, không để client gửi lên.</summary>
    private InternalNewsActor Actor()
    {
        // The user id and name come only from the token, and a null UserName is stored as an empty
        // string.
        var current = UserHelper.GetCurrentUser(User);
        return new InternalNewsActor(current.UserId, current.UserName ?? string.Empty);
    }
}
