/*
 * Exposes article operations under api/ContentArticle as thin HTTP endpoints. Each one forwards
 * its route, query or body values to the injected IContentArticleService and turns the awaited
 * result into a response. Reads answer 404 when the service returns null. Writes also pass the
 * signed-in actor from Actor() and hand the result to FromResult along with the status a success
 * should carry. The class-level Authorize requires an authenticated user, and each action adds its
 * own ContentStore role, so drafting, editing and approving can be granted separately.
 */
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.ContentStore;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.ContentStore;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class ContentArticleController : ContentStoreControllerBase
{
    /// <summary>
    /// Assigned once by dependency injection and used by every action; this class declares no other
    /// state.
    /// </summary>
    private readonly IContentArticleService _service;

    public ContentArticleController(IContentArticleService service)
    {
        _service = service;
    }

    // Trần 512 KiB cho một bài, vẫn chặn lạm dụng.
    [HttpPost("Create")]
    [Authorize(Roles = "ContentStore.Draft")]
    [RequestSizeLimit(524288)]
    public async Task<IActionResult> Create([FromBody] ContentArticleModel model)
    {
        // 201 is the success status passed for a new draft, while Update and the other writes pass
        // 200.
        var result = await _service.CreateDraft(model, Actor());
        return FromResult(result, statusCode: 201);
    }

    [HttpGet("GetById/{id}")]
    [Authorize(Roles = "ContentStore.GetById")]
    public async Task<IActionResult> GetById(int id)
    {
        var result = await _service.GetById(id);
        // A null from the service is the only path to 404; any other value, including an empty
        // one, is returned with 200.
        if (result == null)
            return NotFound();

        return Ok(result);
    }

    [HttpGet("GetByTopicCode/{topicCode}")]
    [Authorize(Roles = "ContentStore.GetById")]
    public async Task<IActionResult> GetByTopicCode(string topicCode)
    {
        // Looks an article up by topic code instead of numeric id, but it is guarded by the same
        // GetById role, so anyone who may read by id may also read by topic code.
        var result = await _service.GetByTopicCode(topicCode);
        if (result == null)
            return NotFound();

        return Ok(result);
    }

    [HttpPost("Search")]
    [Authorize(Roles = "ContentStore.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        // There is no null check: whatever the service returns is wrapped in Ok.
        var result = await _service.Search(param);
        return Ok(result);
    }

    [HttpGet("Render/{id}")]
    [Authorize(Roles = "ContentStore.GetById")]
    public async Task<IActionResult> Render(int id, [FromQuery] string format = "html")
    {
        // format comes from the query string, falls back to "html" when absent, and is passed on
        // unchanged; a found result goes through FromResult rather than Ok.
        var result = await _service.Render(id, format);
        if (result == null)
            return NotFound();

        return FromResult(result, statusCode: 200);
    }

    [HttpPost("Update")]
    [Authorize(Roles = "ContentStore.Draft,ContentStore.Edit")]
    [RequestSizeLimit(524288)]
    public async Task<IActionResult> Update([FromBody] ContentArticleUpdateModel model)
    {
        var result = await _service.Update(model, Actor());
        return FromResult(result, statusCode: 200);
    }

    [HttpPost("SetStatus")]
    [Authorize(Roles = "ContentStore.Edit")]
    public async Task<IActionResult> SetStatus([FromBody] ContentArticleStatusModel model)
    {
        // Status changes need Edit, while Approve and RevokeApproval below need the separate
        // Approve role.
        var result = await _service.SetStatus(model, Actor());
        return FromResult(result, statusCode: 200);
    }

    [HttpPost("Approve")]
    [Authorize(Roles = "ContentStore.Approve")]
    public async Task<IActionResult> Approve([FromBody] ContentArticleApproveModel model)
    {
        var result = await _service.Approve(model, Actor());
        return FromResult(result, statusCode: 200);
    }

    [HttpPost("RevokeApproval")]
    [Authorize(Roles = "ContentStore.Approve")]
    public async Task<IActionResult> RevokeApproval([FromBody] ContentArticleRevokeApprovalModel model)
    {
        var result = await _service.RevokeApproval(model, Actor());
        return FromResult(result, statusCode: 200);
    }

    [HttpPost("SetPeople")]
    [Authorize(Roles = "ContentStore.Edit")]
    public async Task<IActionResult> SetPeople([FromBody] ContentArticlePeopleModel model)
    {
        var result = await _service.SetPeople(model, Actor());
        return FromResult(result, statusCode: 200);
    }

    [HttpGet("CheckSlug")]
    [Authorize(Roles = "ContentStore.Search")]
    public async Task<IActionResult> CheckSlug([FromQuery] string slug)
    {
        // The slug is read from the query string, for example ?slug=my-article, and the service's
        // answer is always returned with 200.
        var result = await _service.CheckSlug(slug);
        return Ok(result);
    }

    [HttpGet("Versions/{id}")]
    [Authorize(Roles = "ContentStore.GetById")]
    public async Task<IActionResult> Versions(int id)
    {
        var result = await _service.Versions(id);
        if (result == null)
            return NotFound();

        return Ok(result);
    }

    [HttpPost("SetImageStatus")]
    [Authorize(Roles = "ContentStore.Edit")]
    public async Task<IActionResult> SetImageStatus([FromBody] ContentImageStatusModel model)
    {
        var result = await _service.SetImageStatus(model, Actor());
        return FromResult(result, statusCode: 200);
    }

    [HttpDelete("DeleteImage/{imageId}")]
    [Authorize(Roles = "ContentStore.Edit")]
    public async Task<IActionResult> DeleteImage(int imageId)
    {
        // imageId identifies the image itself, not the article it belongs to.
        var result = await _service.DeleteImage(imageId, Actor());
        return FromResult(result, statusCode: 200);
    }

    // Checklist trước khi xuất bản. Chỉ đọc.
    [HttpGet("PublishCheck/{id}")]
    [Authorize(Roles = "ContentStore.GetById")]
    public async Task<IActionResult> PublishCheck(int id)
    {
        // Like the other reads, a null result becomes 404.
        var result = await _service.PublishCheck(id);
        if (result == null)
            return NotFound();

        return FromResult(result, statusCode: 200);
    }
}
