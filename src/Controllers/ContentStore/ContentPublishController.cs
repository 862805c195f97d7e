/*
 * Publishes content and resyncs images for already-published items through the publish service.
 * Each operation has a preview endpoint and a real endpoint that make the same service call and
 * differ only in the DryRun flag the controller writes onto the body. Publish, image resync and
 * their previews pass the caller from Actor() and turn the service result into a status code with
 * FromResult. Categories and SyncPublishedStatus return the service value directly with 200. Every
 * endpoint requires the ContentStore.Publish role.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.ContentStore;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class ContentPublishController : ContentStoreControllerBase
{
    private readonly IContentPublishService _service;

    public ContentPublishController(IContentPublishService service)
    {
        _service = service;
    }

    /// <summary>
    /// Xem trước publish (dryRun).
    /// </summary>
    [HttpPost("Preview")]
    [Authorize(Roles = "ContentStore.Publish")]
    public async Task<IActionResult> Preview([FromBody] ContentPublishModel model)
    {
        // Overwriting DryRun here means a client cannot run a real publish through Preview by
        // sending DryRun false in the body. A null body skips the assignment and is passed to the
        // service unchanged.
        if (model != null) model.DryRun = true;
        var result = await _service.Publish(model, Actor());
        // On failure FromResult picks the HTTP status from the result's error code, so a preview
        // that finds problems does not come back as 200.
        return FromResult(result);
    }

    /// <summary>
    /// Publish chính thức.
    /// </summary>
    [HttpPost("Publish")]
    [Authorize(Roles = "ContentStore.Publish")]
    public async Task<IActionResult> Publish([FromBody] ContentPublishModel model)
    {
        // Forced to false, so a body that asks for DryRun true still gets a real publish here.
        if (model != null) model.DryRun = false;
        var result = await _service.Publish(model, Actor());
        return FromResult(result);
    }

    /// <summary>
    /// Xem trước resync ảnh (dryRun).
    /// </summary>
    [HttpPost("PreviewResyncImages")]
    [Authorize(Roles = "ContentStore.Publish")]
    public async Task<IActionResult> PreviewResyncImages([FromBody] ContentPublishResyncModel model)
    {
        // Same override as Preview, applied to the image resync request model.
        if (model != null) model.DryRun = true;
        var result = await _service.ResyncImages(model, Actor());
        return FromResult(result);
    }

    /// <summary>
    /// Đồng bộ lại ảnh cho bài đã publish.
    /// </summary>
    [HttpPost("ResyncImages")]
    [Authorize(Roles = "ContentStore.Publish")]
    public async Task<IActionResult> ResyncImages([FromBody] ContentPublishResyncModel model)
    {
        if (model != null) model.DryRun = false;
        var result = await _service.ResyncImages(model, Actor());
        return FromResult(result);
    }

    /// <summary>
    /// Danh mục dùng khi publish.
    /// </summary>
    [HttpGet("Categories")]
    [Authorize(Roles = "ContentStore.Publish")]
    public async Task<IActionResult> Categories()
    {
        var result = await _service.Categories();
        // Unlike the publish endpoints, this goes through no ContentStoreResult mapping and always
        // answers 200 with whatever the service returned.
        return Ok(result);
    }

    /// <summary>
    /// Đồng bộ lại trạng thái đã publish.
    /// </summary>
    [HttpPost("SyncPublishedStatus")]
    [Authorize(Roles = "ContentStore.Publish")]
    public async Task<IActionResult> SyncPublishedStatus()
    {
        var result = await _service.SyncPublishedStatus();
        return Ok(result);
    }
}
