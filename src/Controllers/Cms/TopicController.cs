/*
 * Handles topic endpoints through ITopicService: search, read, id lookup by system name, block
 * profile, save, block publishing, preview token issue and delete. A separate nav-permissions
 * endpoint uses IUserRoleResolver to turn the caller's roles into button flags. The save, publish
 * and preview actions take the editor's id and name from the claims and refuse with 400 when
 * either is missing.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Cms;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class TopicController : ControllerBase
{
    #region methods

    private readonly ITopicService _topicService;
    private readonly IUserRoleResolver _roleResolver;

    public TopicController(ITopicService topicService, IUserRoleResolver roleResolver)
    {
        _topicService = topicService;
        _roleResolver = roleResolver;
    }

    /// <summary>
    /// Cờ điều khiển nút trên trang nội dung theo vai trò.
    /// </summary>
    [HttpGet("nav-permissions")]
    public async Task<IActionResult> NavPermissions()
    {
        // There is no role attribute, so any authenticated user may call this. The roles come from
        // the resolver, looked up by the caller's user id, and TopicNavPermissions.Resolve maps
        // them to flags.
        var user = UserHelper.GetCurrentUser(User);
        var roles = await _roleResolver.GetRolesAsync(user.UserId);
        var flags = TopicNavPermissions.Resolve(roles);
        // The flags go out in an anonymous object with camelCase names, so the client reads values
        // such as canPublish.
        return Ok(new
        {
            canSave = flags.CanSave,
            canUploadPicture = flags.CanUploadPicture,
            canPublish = flags.CanPublish,
            canPreview = flags.CanPreview,
            canCreate = flags.CanCreate,
            canDelete = flags.CanDelete
        });
    }

    [HttpPost("Search")]
    [Authorize(Roles = "Topic.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        var result = await _topicService.Search(param);
        return Ok(result);
    }

    [HttpGet("GetById")]
    [Authorize(Roles = "Topic.GetById")]
    public async Task<IActionResult> GetById(int id)
    {
        var result = await _topicService.GetById(id);
        return Ok(result);
    }

    /// <summary>
    /// Shares the Topic.GetById role. systemName comes from the query string, and the id from the
    /// service is returned unchanged.
    /// </summary>
    [HttpGet("IdBySystemName")]
    [Authorize(Roles = "Topic.GetById")]
    public async Task<IActionResult> IdBySystemName(string systemName)
    {
        var id = await _topicService.GetIdBySystemName(systemName);
        return Ok(id);
    }

    /// <summary>
    /// Synchronous and guarded by the read role; systemName is passed straight to GetBlockProfile.
    /// </summary>
    [HttpGet("BlockProfile")]
    [Authorize(Roles = "Topic.GetById")]
    public IActionResult BlockProfile(string systemName)
        => Ok(_topicService.GetBlockProfile(systemName));

    [HttpPost("CreateOrUpdate")]
    [Authorize(Roles = "Topic.CreateOrUpdate")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] TopicModel TopicModel)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // The claims-derived editor fields overwrite the body values before they are checked and
        // saved.
        var user = UserHelper.GetCurrentUser(User);
        TopicModel.UpdatedBy = user.UserId;
        TopicModel.UpdatedByUserName = user.UserName;

        if (TopicModel.UpdatedBy <= 0 || string.IsNullOrEmpty(TopicModel.UpdatedByUserName))
        {
            return BadRequest("Không xác định được người dùng");
        }

        var result = await _topicService.CreateOrUpdate(TopicModel);

        return Ok(result);
    }

    /// <summary>
    /// id and version bind from the query string. The check below runs on the raw claims, since
    /// there is no model to fill in.
    /// </summary>
    [HttpPost("PublishBlocks")]
    [Authorize(Roles = "Topic.Publish")]
    public async Task<IActionResult> PublishBlocks(int id, string version)
    {
        var user = UserHelper.GetCurrentUser(User);
        if (user.UserId <= 0 || string.IsNullOrEmpty(user.UserName))
        {
            return BadRequest("Không xác định được người dùng");
        }
        // A blank version is refused before the service runs. The message means the version being
        // edited is missing and tells the user to reload the screen before pressing Publish.
        if (string.IsNullOrWhiteSpace(version))
        {
            return BadRequest("Thiếu phiên bản bản đang sửa (version) — tải lại màn hình rồi bấm Xuất bản");
        }
        var result = await _topicService.PublishBlocksAsync(id, user.UserId, user.UserName, version);
        return Ok(result);
    }

    /// <summary>
    /// Only the read role is needed. The token is issued for the topic id together with the
    /// caller's id and name, after the same identity check as publishing.
    /// </summary>
    [HttpPost("PreviewToken")]
    [Authorize(Roles = "Topic.GetById")]
    public async Task<IActionResult> PreviewToken(int id)
    {
        var user = UserHelper.GetCurrentUser(User);
        if (user.UserId <= 0 || string.IsNullOrEmpty(user.UserName))
        {
            return BadRequest("Không xác định được người dùng");
        }
        var result = await _topicService.IssuePreviewTokenAsync(id, user.UserId, user.UserName);
        return Ok(result);
    }

    /// <summary>
    /// id comes from the query string, and DeleteAsync's result is returned as is.
    /// </summary>
    [HttpDelete("Delete")]
    [Authorize(Roles = "Topic.Delete")]
    public async Task<IActionResult> Delete(int id)
    {
        var result = await _topicService.DeleteAsync(id);
        return Ok(result);
    }

    #endregion methods
}
