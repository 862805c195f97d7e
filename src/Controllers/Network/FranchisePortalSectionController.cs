/*
 * Serves the admin API for portal sections and handles several jobs. It lists, creates, updates,
 * reorders and toggles sections through the section service. It edits draft blocks, publishes them
 * and issues preview tokens through the content service. It uploads section pictures through the
 * shared media service. It also reports which portal UI actions the caller may use. Every endpoint
 * except nav-permissions requires one of the content roles. Nav-permissions only needs a signed-in
 * user and reads that user's roles from the role resolver. Each write builds an actor from the
 * current user's claims. FromResult and FromDraftResult turn the service results into 404, 400 or
 * 200, in that order of checks.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Lada.Framework.DTO.Results.Media;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Network;

[Route("api/FranchisePortalSection")]
[ApiController]
[Authorize]
public class FranchisePortalSectionController : ControllerBase
{
    /// <summary>
    /// Comma-separated, so either role passes the Authorize checks below.
    /// </summary>
    private const string ContentRoles = "FranchisePortal.Content,FranchisePortal.Manage";
    private readonly IFranchisePortalSectionService _service;
    private readonly IFranchisePortalSectionContentService _content;
    private readonly IUnifiedMediaService _mediaService;
    private readonly IUserRoleResolver _roleResolver;
    private readonly IAppConfigService _appConfig;

    /// <summary>PR-E11: thông điệp trả về khi xin link xem trước lúc Cổng đang tắt.</summary>
    public const string PortalOffPreviewMessage =
        "Cổng đang tắt nên link xem trước chưa mở được. Muốn xem trước: bật công tắc "
        + "FranchisePortal.Enabled"
        + " ở màn Cấu hình ứng dụng (chưa cấp mã nào thì chưa khách nào vào được), đợi khoảng 1 phút rồi "
        + "bấm lại — hoặc xuất bản rồi xem bằng mã thử.";

    public FranchisePortalSectionController(
        IFranchisePortalSectionService service,
        IFranchisePortalSectionContentService content,
        IUnifiedMediaService mediaService,
        IUserRoleResolver roleResolver,
        IAppConfigService appConfig)
    {
        _service = service;
        _content = content;
        _mediaService = mediaService;
        _roleResolver = roleResolver;
        _appConfig = appConfig;
    }

    [HttpGet("nav-permissions")]
    public async Task<IActionResult> GetNavPermissions()
    {
        // This endpoint has only the class-level Authorize, so any authenticated user may call it
        // to learn which actions their roles allow.
        var user = UserHelper.GetCurrentUser(User);
        var roles = await _roleResolver.GetRolesAsync(user.UserId);
        var flags = FranchisePortalNavPermissions.ResolveContent(roles);
        // Property names are written out explicitly, so the JSON keys are fixed by this anonymous
        // object.
        return Ok(new
        {
            canManageContent = flags.CanManageContent,
            canConfigure = flags.CanConfigure,
            canCreate = flags.CanCreate,
            canEdit = flags.CanEdit,
            canPublish = flags.CanPublish,
            canPreview = flags.CanPreview,
            canDeleteFile = flags.CanDeleteFile
        });
    }

    [HttpGet("list")]
    [Authorize(Roles = ContentRoles)]
    public async Task<ActionResult<List<FranchisePortalSectionItem>>> List()
    {
        var rows = await _service.ListAsync();
        return Ok(rows);
    }

    [HttpGet("form-options")]
    [Authorize(Roles = ContentRoles)]
    public ActionResult<FranchisePortalSectionFormOptionsItem> GetFormOptions()
    {
        // Built statically with no service or database call.
        return Ok(FranchisePortalSectionFormOptions.Build());
    }

    [HttpGet("{id:int}")]
    [Authorize(Roles = ContentRoles)]
    public async Task<ActionResult<FranchisePortalSectionDetailItem>> GetById(int id)
    {
        var item = await _service.GetByIdAsync(id);
        // A null detail becomes 404 with a FranchisePortalResult body, so the error body type
        // differs from the success type.
        return item == null ? NotFound(FranchisePortalResult.NotFound("Không tìm thấy mục cổng.")) : Ok(item);
    }

    [HttpPost("create")]
    [Authorize(Roles = ContentRoles)]
    public async Task<ActionResult<FranchisePortalResult>> Create([FromBody] FranchisePortalSectionModel model)
    {
        var result = await _service.CreateAsync(model, Actor());
        return FromResult(result);
    }

    [HttpPost("update")]
    [Authorize(Roles = ContentRoles)]
    public async Task<ActionResult<FranchisePortalResult>> Update([FromBody] FranchisePortalSectionModel model)
    {
        var result = await _service.UpdateAsync(model, Actor());
        return FromResult(result);
    }

    [HttpPost("reorder")]
    [Authorize(Roles = ContentRoles)]
    public async Task<ActionResult<FranchisePortalResult>> Reorder([FromBody] FranchisePortalReorderModel model)
    {
        // A missing or null body sends null ids to the service rather than failing here.
        var result = await _service.ReorderAsync(model?.Ids, Actor());
        return FromResult(result);
    }

    [HttpPost("{id:int}/deactivate")]
    [Authorize(Roles = ContentRoles)]
    public async Task<ActionResult<FranchisePortalResult>> Deactivate(int id)
    {
        // Activate and Deactivate share SetActiveAsync and differ only by the flag passed.
        var result = await _service.SetActiveAsync(id, false, Actor());
        return FromResult(result);
    }

    [HttpPost("{id:int}/activate")]
    [Authorize(Roles = ContentRoles)]
    public async Task<ActionResult<FranchisePortalResult>> Activate(int id)
    {
        var result = await _service.SetActiveAsync(id, true, Actor());
        return FromResult(result);
    }

    [HttpGet("{id:int}/blocks")]
    [Authorize(Roles = ContentRoles)]
    public async Task<ActionResult<FranchisePortalSectionBlocksItem>> GetBlocks(int id)
    {
        // Only the user id is forwarded here, not the full actor.
        var item = await _content.GetBlocksAsync(id, Actor().UserId);
        return item == null ? NotFound(FranchisePortalResult.NotFound("Không tìm thấy mục cổng.")) : Ok(item);
    }

    [HttpPost("{id:int}/blocks")]
    [Authorize(Roles = ContentRoles)]
    public async Task<ActionResult<FranchisePortalDraftResult>> SaveBlocks(int id, [FromBody] FranchisePortalSectionBlocksModel model)
    {
        // A null body forwards both blocks and version as null; the service decides how to treat
        // them.
        var result = await _content.SaveBlocksAsync(id, model?.Blocks, model?.Version, Actor());
        return FromDraftResult(result);
    }

    [HttpPost("{id:int}/publish")]
    [Authorize(Roles = ContentRoles)]
    public async Task<ActionResult<FranchisePortalDraftResult>> Publish(int id, [FromBody] FranchisePortalPublishModel model)
    {
        var result = await _content.PublishAsync(id, model?.Version, Actor());
        return FromDraftResult(result);
    }

    [HttpPost("{id:int}/preview-token")]
    [Authorize(Roles = ContentRoles)]
    public async Task<ActionResult<FranchisePortalPreviewResult>> PreviewToken(int id)
    {
        // Cổng đang tắt (cờ FranchisePortal.Enabled chưa bật) thì trả rõ lý do thay vì cấp token chưa dùng được.
        var enabled = await _appConfig.GetConfigValueAsync("FranchisePortal.Enabled", "false");
        // The config lookup above falls back to "false", so a missing key counts as switched off.
        if (!FranchisePortalSectionRules.IsSwitchOn(enabled))
        {
            // Returns before the content service is called, so no token is issued while the portal
            // is off.
            return BadRequest(new FranchisePortalPreviewResult
            {
                Result = Lada.Framework.DTO.Result.NG,
                Id = id,
                Message = PortalOffPreviewMessage
            });
        }

        var result = await _content.IssuePreviewTokenAsync(id, Actor());
        // Same mapping as FromResult, written inline because the preview result is a different
        // type.
        return result.IsNotFound ? NotFound(result) : result.Result == Lada.Framework.DTO.Result.OK ? Ok(result) : BadRequest(result);
    }

    /// <summary>
    /// PR-E11.5d: ảnh minh hoạ section dùng upload ảnh chung của CMS
    /// (<see cref="ImageType.FranchisePortalSectionPicture"/>); trả về id và URL của ảnh đã xử lý.
    /// </summary>
    [HttpPost("upload-picture")]
    [Authorize(Roles = ContentRoles)]
    public async Task<IActionResult> UploadPicture(IFormFile file)
    {
        // Guards against a missing form field as well as an empty upload before the media service
        // sees it.
        if (file == null || file.Length == 0)
        {
            return BadRequest(FranchisePortalResult.Invalid("Chưa chọn ảnh."));
        }

        var result = await _mediaService.ProcessImageAsync(file, ImageType.FranchisePortalSectionPicture);
        // The response is 200 whatever the media result; a failure shows only in the Result and
        // Message fields.
        return Ok(new UploadPictureResult
        {
            Id = result.MediaId ?? Guid.Empty,
            Url = result.Url,
            Result = result.Result,
            Message = result.Message
        });
    }

    private FranchisePortalActor Actor()
    {
        var user = UserHelper.GetCurrentUser(User);
        // A null user name becomes an empty string, as in the file controller.
        return new FranchisePortalActor(user.UserId, user.UserName ?? string.Empty);
    }

    private ActionResult<FranchisePortalDraftResult> FromDraftResult(FranchisePortalDraftResult result)
    {
        // The not-found flag is tested first, so a not-found result gives 404 even though its
        // Result is not OK.
        if (result.IsNotFound)
        {
            return NotFound(result);
        }

        if (result.Result != Lada.Framework.DTO.Result.OK)
        {
            return BadRequest(result);
        }

        return Ok(result);
    }

    /// <summary>
    /// Same check order as FromDraftResult, for the plain result type used by section operations.
    /// </summary>
    private ActionResult<FranchisePortalResult> FromResult(FranchisePortalResult result)
    {
        if (result.IsNotFound)
        {
            return NotFound(result);
        }

        if (result.Result != Lada.Framework.DTO.Result.OK)
        {
            return BadRequest(result);
        }

        return Ok(result);
    }
}
