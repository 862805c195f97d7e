/*
 * Serves post endpoints for searching, reading, saving, deleting, listing agency options and
 * changing workflow status. Each action hands its input to IPostService and returns the result in
 * a 200 response. The three status actions all call UpdatePostStatus and differ only in the
 * PostStatus they set. Each action requires its own "Post.*" role on top of authentication.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Cms;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class PostController : ControllerBase
{
    #region methods

    private readonly IPostService _postService;

    public PostController(IPostService postService)
    {
        _postService = postService;
    }

    [HttpPost("Search")]
    [Authorize(Roles = "Post.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        var result = await _postService.Search(param);
        return Ok(result);
    }

    [HttpPost("CreateOrUpdate")]
    [Authorize(Roles = "Post.CreateOrUpdate")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] PostModel postModel)
    {
        if (!ModelState.IsValid)
        {
            return BadRequest(ModelState);
        }

        // The claims-derived id and name replace whatever the body carried for UpdatedBy and
        // UpdatedByUserName.
        var user = UserHelper.GetCurrentUser(User);
        postModel.UpdatedBy = user.UserId;
        postModel.UpdatedByUserName = user.UserName;

        // A missing identity returns a 400 with plain text meaning "Could not determine the user",
        // not a result object.
        if (postModel.UpdatedBy <= 0 || string.IsNullOrEmpty(postModel.UpdatedByUserName))
        {
            return BadRequest("Không xác định được người dùng");
        }

        var result = await _postService.CreateOrUpdate(postModel);

        return Ok(result);
    }

    /// <summary>
    /// The route has no placeholder, so id binds from the query string, as in GET
    /// api/Post/GetById?id=5.
    /// </summary>
    [HttpGet("GetById")]
    [Authorize(Roles = "Post.GetById")]
    public async Task<IActionResult> GetById(int id)
    {
        var result = await _postService.GetById(id);
        return Ok(result);
    }

    /// <summary>
    /// Roles listed in one comma-separated string admit a caller holding any one of them, so both
    /// viewers and editors can load the agency options.
    /// </summary>
    [HttpGet("AgencyOptions")]
    [Authorize(Roles = "Post.GetById,Post.CreateOrUpdate")]
    public async Task<IActionResult> AgencyOptions()
    {
        var result = await _postService.AgencyOptions();
        return Ok(result);
    }

    /// <summary>
    /// As with GetById, id comes from the query string, as in DELETE api/Post/Delete?id=5.
    /// </summary>
    [HttpDelete("Delete")]
    [Authorize(Roles = "Post.Delete")]
    public async Task<IActionResult> Delete(int id)
    {
        var result = await _postService.Delete(id);
        return Ok(result);
    }

    [HttpPut("Publish")]
    [Authorize(Roles = "Post.Publish")]
    public async Task<IActionResult> Publish(PostStatusModel model)
    {
        var user = UserHelper.GetCurrentUser(User);
        // The status is set on the server whatever the body sends, so the Post.Publish role alone
        // decides who can publish. Unlike CreateOrUpdate, the user id and name are not checked
        // here and are passed on as found.
        model.Status = PostStatus.Published;
        model.UpdatedBy = user.UserId;
        model.UpdatedByUserName = user.UserName;
        var result = await _postService.UpdatePostStatus(model);
        return Ok(result);
    }

    [HttpPut("Reject")]
    [Authorize(Roles = "Post.Reject")]
    public async Task<IActionResult> Reject(PostStatusModel model)
    {
        var user = UserHelper.GetCurrentUser(User);
        model.Status = PostStatus.Rejected; // Rejected
        model.UpdatedBy = user.UserId;
        model.UpdatedByUserName = user.UserName;
        var result = await _postService.UpdatePostStatus(model);
        return Ok(result);
    }

    [HttpPut("SendToPublish")]
    [Authorize(Roles = "Post.SendToPublish")]
    public async Task<IActionResult> SendToPublish(PostStatusModel model)
    {
        var user = UserHelper.GetCurrentUser(User);
        // SendToPublish sets Approved, not Published; only the Publish action sets Published.
        model.Status = PostStatus.Approved;
        model.UpdatedBy = user.UserId;
        model.UpdatedByUserName = user.UserName;
        var result = await _postService.UpdatePostStatus(model);
        return Ok(result);
    }

    #endregion methods
}
