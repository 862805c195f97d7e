/*
 * Manages the graphics kit under api/ContentImageKit. GetKit returns the kit to asset managers,
 * and GetSnapshot returns the reference view to anyone holding the GetById role. Style bases,
 * frames and reference categories each follow the same pattern: a Save that both creates and
 * updates, and a Delete by route id. All of these require ContentStore.ManageAssets and pass the
 * signed-in actor from Actor() to the service.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.ContentStore;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class ContentImageKitController : ContentStoreControllerBase
{
    private readonly IContentImageKitService _service;

    public ContentImageKitController(IContentImageKitService service)
    {
        _service = service;
    }

    // Hệ thống đồ họa — dùng để dựng tranh mới.
    [HttpGet("GetKit")]
    [Authorize(Roles = "ContentStore.ManageAssets")]
    public async Task<IActionResult> GetKit()
    {
        // Both read actions take no input and wrap the service result in Ok with no null check, so
        // this controller never answers 404.
        var result = await _service.GetKit();
        return Ok(result);
    }

    // Chỉ tham chiếu — dùng để đối chiếu bài có đúng chính tả, đúng thực thể không.
    [HttpGet("GetSnapshot")]
    [Authorize(Roles = "ContentStore.GetById")]
    public async Task<IActionResult> GetSnapshot()
    {
        var result = await _service.GetSnapshot();
        return Ok(result);
    }

    // ------------------------------------------------------------------
    // Style Bases
    // ------------------------------------------------------------------

    [HttpPost("SaveStyleBase")]
    [Authorize(Roles = "ContentStore.ManageAssets")]
    public async Task<IActionResult> SaveStyleBase([FromBody] ContentStyleBaseModel model)
    {
        // An Id not above zero, such as 0, means create and selects 201. A positive Id means
        // update and selects 200. A null model still reaches the service and selects 200.
        bool isNew = model != null && !(model.Id > 0);

        var result = await _service.SaveStyleBase(model, Actor());
        return FromResult(result, statusCode: isNew ? 201 : 200);
    }

    [HttpDelete("DeleteStyleBase/{id}")]
    [Authorize(Roles = "ContentStore.ManageAssets")]
    public async Task<IActionResult> DeleteStyleBase(int id)
    {
        // Deleting needs no body, only the route id; 200 is passed as the success status.
        var result = await _service.DeleteStyleBase(id, Actor());
        return FromResult(result, statusCode: 200);
    }

    // ------------------------------------------------------------------
    // Frame Rules
    // ------------------------------------------------------------------

    [HttpPost("SaveFrame")]
    [Authorize(Roles = "ContentStore.ManageAssets")]
    public async Task<IActionResult> SaveFrame([FromBody] ContentImageFrameModel model)
    {
        // Frames use their own copy of the isNew test, so changing one Save action does not change
        // the others.
        bool isNew = model != null && !(model.Id > 0);

        var result = await _service.SaveFrame(model, Actor());
        return FromResult(result, statusCode: isNew ? 201 : 200);
    }

    [HttpDelete("DeleteFrame/{id}")]
    [Authorize(Roles = "ContentStore.ManageAssets")]
    public async Task<IActionResult> DeleteFrame(int id)
    {
        var result = await _service.DeleteFrame(id, Actor());
        return FromResult(result, statusCode: 200);
    }

    // ------------------------------------------------------------------
    // Reference Categories
    // ------------------------------------------------------------------

    [HttpPost("SaveReference")]
    [Authorize(Roles = "ContentStore.ManageAssets")]
    public async Task<IActionResult> SaveReference([FromBody] ContentImageReferenceModel model)
    {
        // Reference categories follow the same rule: Id 0 selects 201 and Id 5 selects 200.
        bool isNew = model != null && !(model.Id > 0);

        var result = await _service.SaveReference(model, Actor());
        return FromResult(result, statusCode: isNew ? 201 : 200);
    }

    [HttpDelete("DeleteReference/{id}")]
    [Authorize(Roles = "ContentStore.ManageAssets")]
    public async Task<IActionResult> DeleteReference(int id)
    {
        var result = await _service.DeleteReference(id, Actor());
        return FromResult(result, statusCode: 200);
    }
}
