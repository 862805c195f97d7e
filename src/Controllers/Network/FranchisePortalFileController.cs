/*
 * Exposes authorized HTTP endpoints to upload documents and videos, list files, and delete a file
 * by id, delegating all storage work to the injected file service. Both upload routes share one
 * private helper and differ only in the file kind they pass and the request body cap they enforce.
 * Upload and delete identify the acting user from the request's claims through the Actor helper.
 * Service results become 404, 200 or 400 responses by checking the not-found flag and then the OK
 * result.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Network;

/// <summary>PR-E6: Upload/list/delete media cho cổng.</summary>
[Route("api/FranchisePortalFile")]
[ApiController]
[Authorize]
public class FranchisePortalFileController : ControllerBase
{
    /// <summary>
    /// ASP.NET Core treats a comma-separated Roles value as any-of, so holding either role grants
    /// access.
    /// </summary>
    private const string ContentRoles = "FranchisePortal.Content,FranchisePortal.Manage";

    /// <summary>
    /// Kích thước request tối đa cho endpoint upload tài liệu: 30 MB + 1 MB dư
    /// cho boundary/metadata. Vượt quá thì bị từ chối ngay khi đọc request.
    /// </summary>
    private const long DocumentRequestLimitBytes = 32505856L;

    /// <summary>
    /// Kích thước request tối đa cho endpoint upload video: 300 MB + 1 MB dư.
    /// </summary>
    private const long VideoRequestLimitBytes = 315621376L;

    private readonly IFranchisePortalFileService _service;

    public FranchisePortalFileController(IFranchisePortalFileService service)
    {
        _service = service;
    }

    [HttpPost("upload-document")]
    [Authorize(Roles = ContentRoles)]
    [RequestSizeLimit(DocumentRequestLimitBytes)]
    [RequestFormLimits(MultipartBodyLengthLimit = DocumentRequestLimitBytes)]
    public Task<ActionResult<FranchisePortalFileResult>> UploadDocument(
        IFormFile file,
        [FromForm] int? sectionId,
        [FromForm] string? title,
        CancellationToken cancellationToken)
    {
        // The size attributes above are enforced while the body is read, so an oversized document
        // is rejected before this helper runs.
        return UploadAsync(FranchisePortalFileKind.Document, file, sectionId, title, cancellationToken);
    }

    [HttpPost("upload-video")]
    [Authorize(Roles = ContentRoles)]
    [RequestSizeLimit(VideoRequestLimitBytes)]
    [RequestFormLimits(MultipartBodyLengthLimit = VideoRequestLimitBytes)]
    public Task<ActionResult<FranchisePortalFileResult>> UploadVideo(
        IFormFile file,
        [FromForm] int? sectionId,
        [FromForm] string? title,
        CancellationToken cancellationToken)
    {
        // Same helper as documents; only the kind and the larger body cap differ.
        return UploadAsync(FranchisePortalFileKind.Video, file, sectionId, title, cancellationToken);
    }

    [HttpGet("list")]
    [Authorize(Roles = ContentRoles)]
    public async Task<ActionResult<List<FranchisePortalFileItem>>> List([FromQuery] int? sectionId)
    {
        // A missing sectionId query value reaches the service as null.
        var rows = await _service.ListAsync(sectionId);
        return Ok(rows);
    }

    [HttpPost("{id:int}/delete")]
    [Authorize(Roles = ContentRoles)]
    public async Task<ActionResult<FranchisePortalResult>> Delete(int id)
    {
        var result = await _service.DeleteAsync(id, Actor());
        // The not-found flag is checked before the OK test, so a missing file gives 404 rather
        // than 400.
        return result.IsNotFound ? NotFound(result) : result.Result == Lada.Framework.DTO.Result.OK ? Ok(result) : BadRequest(result);
    }

    private async Task<ActionResult<FranchisePortalFileResult>> UploadAsync(
        FranchisePortalFileKind kind,
        IFormFile? file,
        int? sectionId,
        string? title,
        CancellationToken cancellationToken)
    {
        // A null file (the form field is absent) and an empty file are both rejected before any
        // stream is opened.
        if (file == null || file.Length <= 0)
            return BadRequest(FranchisePortalFileResult.Invalid("Chưa chọn tệp."));

        // The stream is disposed when this method returns, so the service must finish reading it
        // inside the awaited call.
        await using var stream = file.OpenReadStream();
        var result = await _service.UploadAsync(
            new FranchisePortalFileUpload(stream, file.Length, file.FileName, kind, sectionId, title),
            Actor(),
            cancellationToken);
        // Unlike Delete there is no 404 branch here: any non-OK upload result is a 400.
        return result.Result == Lada.Framework.DTO.Result.OK ? Ok(result) : BadRequest(result);
    }

    private FranchisePortalActor Actor()
    {
        var user = UserHelper.GetCurrentUser(User);
        // A null user name becomes an empty string, so the actor never carries a null name.
        return new FranchisePortalActor(user.UserId, user.UserName ?? string.Empty);
    }
}
