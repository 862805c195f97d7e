/*
 * Exposes agency profile operations over HTTP: search, reading, creating and updating profiles,
 * hours and exceptions, change requests, routes, staff, media, slugs, versions and a web report
 * with file export. Most actions build an AgencyProfileActor from the signed-in user and pass it
 * with the bound model to IAgencyProfileService, or to IAgencyWebReportService for the report
 * endpoints. FromResult turns each service result into a response: 200 with the whole result on
 * Ok, otherwise the status chosen by AgencyProfileErrorCodes.ToHttpStatus from the result's error
 * code. Search, export, media preview and NavPermissions build their responses themselves.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Network;

/// <summary>
/// The [controller] token resolves to AgencyProfile. The class-level Authorize requires an
/// authenticated user for every action unless it is marked AllowAnonymous. A comma-separated Roles
/// list on an action lets any one listed role pass.
/// </summary>
[Route("api/[controller]")]
[ApiController]
[Authorize]
public class AgencyProfileController : ControllerBase
{
    private readonly IAgencyProfileService _service;
    private readonly IAgencyWebReportService _report;

    /// <summary>
    /// 11 * 1024 * 1024 = 11,534,336 bytes, computed in long because of the L suffix. It must stay
    /// a const because attribute arguments on UploadMedia need a compile-time constant.
    /// </summary>
    public const long MediaRequestLimitBytes = 11L * 1024 * 1024;

    public AgencyProfileController(IAgencyProfileService service, IAgencyWebReportService report)
    {
        _service = service;
        _report = report;
    }

    [HttpPost("Search")]
    [Authorize(Roles = "AgencyProfile.Search,AgencyProfile.ManageOwn")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        // Unlike FromResult, a successful search returns only result.Data as the body, while a
        // failure still returns the whole result with its error code.
        var result = await _service.Search(param, Actor());
        return result.Result == Lada.Framework.DTO.Result.Ok
            ? Ok(result.Data)
            : StatusCode(AgencyProfileErrorCodes.ToHttpStatus(result.ErrorCode), result);
    }

    [HttpGet("Get/{agencyId:int}")]
    [Authorize(Roles = "AgencyProfile.Get,AgencyProfile.ManageOwn")]
    public async Task<IActionResult> Get(int agencyId)
        => FromResult(await _service.Get(agencyId, Actor()));

    [HttpPost("CreateProfile")]
    [Authorize(Roles = "AgencyProfile.Update")]
    public async Task<IActionResult> CreateProfile([FromBody] AgencyProfileCreateModel model)
        => FromResult(await _service.CreateProfile(model, Actor()));

    [HttpPost("Update")]
    [Authorize(Roles = "AgencyProfile.Update,AgencyProfile.ManageOwn")]
    public async Task<IActionResult> Update([FromBody] AgencyProfileUpdateModel model)
        => FromResult(await _service.Update(model, Actor()));

    [HttpPost("SetStatus")]
    [Authorize(Roles = "AgencyProfile.SetStatus,AgencyProfile.Close")]
    public async Task<IActionResult> SetStatus([FromBody] AgencyProfileSetStatusModel model)
        => FromResult(await _service.SetStatus(model, Actor()));

    [HttpPost("Reopen")]
    [Authorize(Roles = "AgencyProfile.Reopen")]
    public async Task<IActionResult> Reopen([FromBody] AgencyProfileReopenModel model)
        => FromResult(await _service.Reopen(model, Actor()));

    [HttpPost("Hours/Upsert")]
    [Authorize(Roles = "AgencyProfile.Hours,AgencyProfile.ManageOwn")]
    public async Task<IActionResult> UpsertHours([FromBody] AgencyHoursUpsertModel model)
        => FromResult(await _service.UpsertHours(model, Actor()));

    [HttpPost("Hours/Exceptions/Upsert")]
    [Authorize(Roles = "AgencyProfile.Hours,AgencyProfile.ManageOwn")]
    public async Task<IActionResult> UpsertException([FromBody] AgencyHourExceptionUpsertModel model)
        => FromResult(await _service.UpsertException(model, Actor()));

    [HttpPost("Hours/Exceptions/BulkUpsert")]
    [Authorize(Roles = "AgencyProfile.Hours,AgencyProfile.ManageOwn")]
    public async Task<IActionResult> BulkUpsertExceptions([FromBody] AgencyHourExceptionBulkModel model)
        => FromResult(await _service.BulkUpsertExceptions(model, Actor()));

    [HttpPost("ChangeRequest/Create")]
    [Authorize(Roles = "AgencyProfile.ManageOwn")]
    public async Task<IActionResult> CreateChangeRequest([FromBody] AgencyChangeRequestCreateModel model)
        => FromResult(await _service.CreateChangeRequest(model, Actor()));

    /// <summary>
    /// The paging values and the optional filters go to the service unchanged. Zero is the default
    /// when the query omits start or pageSize.
    /// </summary>
    [HttpGet("ChangeRequest/List")]
    [Authorize(Roles = "AgencyProfile.ChangeRequestReview,AgencyProfile.ManageOwn")]
    public async Task<IActionResult> ChangeRequests(
        [FromQuery] int? agencyId,
        [FromQuery] int? status,
        [FromQuery] int start = 0,
        [FromQuery] int pageSize = 0)
        => FromResult(await _service.ChangeRequests(agencyId, status, start, pageSize, Actor()));

    [HttpPost("ChangeRequest/Approve")]
    [Authorize(Roles = "AgencyProfile.ChangeRequestReview")]
    public async Task<IActionResult> ApproveChangeRequest([FromBody] AgencyChangeRequestApproveModel model)
        => FromResult(await _service.ApproveChangeRequest(model, Actor()));

    [HttpPost("ChangeRequest/Reject")]
    [Authorize(Roles = "AgencyProfile.ChangeRequestReview")]
    public async Task<IActionResult> RejectChangeRequest([FromBody] AgencyChangeRequestRejectModel model)
        => FromResult(await _service.RejectChangeRequest(model, Actor()));

    [HttpGet("Report")]
    [Authorize(Roles = "AgencyProfile.Report,AgencyProfile.ManageOwn")]
    public async Task<IActionResult> Report([FromQuery] AgencyWebReportQuery query)
        => FromResult(await _report.Report(query, Actor()));

    [HttpGet("Report/Export")]
    [Authorize(Roles = "AgencyProfile.Export,AgencyProfile.ManageOwn")]
    public async Task<IActionResult> ExportReport([FromQuery] AgencyWebReportQuery query, [FromQuery] string? view)
    {
        // A result that is Ok but carries no Data is treated as a failure. Its status still comes
        // from ToHttpStatus with whatever ErrorCode the result holds.
        var result = await _report.Export(query, view, Actor());
        if (result.Result != Lada.Framework.DTO.Result.Ok || result.Data == null)
            return StatusCode(AgencyProfileErrorCodes.ToHttpStatus(result.ErrorCode), result);

        // no-store keeps the exported file out of browser and proxy caches. nosniff stops browsers
        // from reinterpreting the content beyond the ContentType the service supplies.
        Response.Headers.CacheControl = "no-store";
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        // Passing a file name makes the response a download with a Content-Disposition attachment
        // header.
        return File(result.Data.Content, result.Data.ContentType, result.Data.FileName);
    }

    [HttpPost("Routes/Set")]
    [Authorize(Roles = "AgencyProfile.Routes")]
    public async Task<IActionResult> SetRoutes([FromBody] AgencyRoutesSetModel model)
        => FromResult(await _service.SetRoutes(model, Actor()));

    [HttpPost("Staff/Upsert")]
    [Authorize(Roles = "AgencyProfile.Staff")]
    public async Task<IActionResult> UpsertStaff([FromBody] AgencyStaffUpsertModel model)
        => FromResult(await _service.UpsertStaff(model, Actor()));

    [HttpPost("Staff/Delete")]
    [Authorize(Roles = "AgencyProfile.Staff")]
    public async Task<IActionResult> DeleteStaff([FromBody] AgencyStaffDeleteModel model)
        => FromResult(await _service.DeleteStaff(model, Actor()));

    [HttpPost("Staff/Reorder")]
    [Authorize(Roles = "AgencyProfile.Staff")]
    public async Task<IActionResult> ReorderStaff([FromBody] AgencyStaffReorderModel model)
        => FromResult(await _service.ReorderStaff(model, Actor()));

    /// <summary>
    /// The size limits apply to both the whole request and the multipart body, so a request over
    /// 11,534,336 bytes is rejected before the action runs. Consumes rejects other content types
    /// with 415.
    /// </summary>
    [HttpPost("Media/Upload")]
    [Authorize(Roles = "AgencyProfile.Media,AgencyProfile.ManageOwn")]
    [RequestSizeLimit(MediaRequestLimitBytes)]
    [RequestFormLimits(MultipartBodyLengthLimit = MediaRequestLimitBytes)]
    [Consumes("multipart/form-data")]
    public async Task<IActionResult> UploadMedia([FromForm] AgencyMediaUploadModel model)
        => FromResult(await _service.UploadMedia(model, Actor()));

    [HttpPost("Media/Update")]
    [Authorize(Roles = "AgencyProfile.Media")]
    public async Task<IActionResult> UpdateMedia([FromBody] AgencyMediaUpdateModel model)
        => FromResult(await _service.UpdateMedia(model, Actor()));

    [HttpPost("Media/Delete")]
    [Authorize(Roles = "AgencyProfile.Media")]
    public async Task<IActionResult> DeleteMedia([FromBody] AgencyMediaDeleteModel model)
        => FromResult(await _service.DeleteMedia(model, Actor()));

    [HttpPost("Media/Reorder")]
    [Authorize(Roles = "AgencyProfile.Media,AgencyProfile.ManageOwn")]
    public async Task<IActionResult> ReorderMedia([FromBody] AgencyMediaReorderModel model)
        => FromResult(await _service.ReorderMedia(model, Actor()));

    [HttpPost("Media/Approve")]
    [Authorize(Roles = "AgencyProfile.MediaApprove")]
    public async Task<IActionResult> ApproveMedia([FromBody] AgencyMediaApproveModel model)
        => FromResult(await _service.ApproveMedia(model, Actor()));

    /// <summary>
    /// AllowAnonymous overrides the class-level Authorize, so no user or Actor is involved. Whether
    /// a file is served depends only on what GetMediaPreviewFile returns for the id and the t query
    /// value.
    /// </summary>
    [HttpGet("Media/Preview/{mediaId:int}")]
    [AllowAnonymous]
    public async Task<IActionResult> MediaPreview(int mediaId, [FromQuery(Name = "t")] string? token)
    {
        var file = await _service.GetMediaPreviewFile(mediaId, token);
        // Any null from the service, whatever its cause, becomes a plain 404 with no result body.
        if (file == null)
        {
            return NotFound();
        }

        // private with max-age=600 lets the requesting browser reuse the preview for ten minutes
        // while telling shared caches not to store it.
        Response.Headers.CacheControl = "private, max-age=600";
        Response.Headers["X-Content-Type-Options"] = "nosniff";
        // Item1 is passed as the physical file path and Item2 as the content type, so the service
        // must return an absolute path that PhysicalFile can open.
        return PhysicalFile(file.Value.Item1, file.Value.Item2);
    }

    [HttpPost("ChangeSlug")]
    [Authorize(Roles = "AgencyProfile.ChangeSlug")]
    public async Task<IActionResult> ChangeSlug([FromBody] AgencyProfileChangeSlugModel model)
        => FromResult(await _service.ChangeSlug(model, Actor()));

    [HttpGet("Versions/{agencyId:int}")]
    [Authorize(Roles = "AgencyProfile.Versions")]
    public async Task<IActionResult> Versions(int agencyId, [FromQuery] int start = 0, [FromQuery] int pageSize = 0)
        => FromResult(await _service.Versions(agencyId, start, pageSize, Actor()));

    [HttpGet("Versions/{agencyId:int}/{versionNo:int}")]
    [Authorize(Roles = "AgencyProfile.Versions")]
    public async Task<IActionResult> GetVersion(int agencyId, int versionNo)
        => FromResult(await _service.GetVersion(agencyId, versionNo, Actor()));

    [HttpPost("Versions/Restore")]
    [Authorize(Roles = "AgencyProfile.Restore")]
    public async Task<IActionResult> RestoreVersion([FromBody] AgencyProfileRestoreModel model)
        => FromResult(await _service.RestoreVersion(model, Actor()));

    [HttpGet("Lookups")]
    [Authorize(Roles = "AgencyProfile.Search,AgencyProfile.Get,AgencyProfile.Update,AgencyProfile.ManageOwn")]
    public async Task<IActionResult> Lookups()
        => FromResult(await _service.Lookups(Actor()));

    /// <summary>
    /// Only the class-level authentication applies here, with no role list. The service value is
    /// returned directly with 200 rather than through FromResult.
    /// </summary>
    [HttpGet("NavPermissions")]
    public async Task<IActionResult> NavPermissions()
        => Ok(await _service.NavPermissions(Actor()));

    /// <summary>
    /// Reads the current user from the request's claims on each call. A null UserName becomes an
    /// empty string, so services never receive a null name.
    /// </summary>
    private AgencyProfileActor Actor()
    {
        var current = UserHelper.GetCurrentUser(User);
        return new AgencyProfileActor { UserId = current.UserId, UserName = current.UserName ?? string.Empty };
    }

    /// <summary>
    /// On success the body is the whole AgencyProfileResult, including Result and ErrorCode, so
    /// clients see the same shape whether the call succeeds or fails.
    /// </summary>
    private IActionResult FromResult<T>(AgencyProfileResult<T> result)
    {
        return result.Result == Lada.Framework.DTO.Result.Ok
            ? Ok(result)
            : StatusCode(AgencyProfileErrorCodes.ToHttpStatus(result.ErrorCode), result);
    }
}
