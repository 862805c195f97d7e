/*
 * Serves author records under api/ContentAuthor by forwarding each call to IContentAuthorService.
 * Search takes a SmartTableParam body, while List binds ContentAuthorListRequest from query-string
 * values. Reads need only the Search role, GetById included, and changes need
 * ContentStore.ManageAuthor.
 */
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.ContentStore;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class ContentAuthorController : ContentStoreControllerBase
{
    private readonly IContentAuthorService _service;

    public ContentAuthorController(IContentAuthorService service)
    {
        _service = service;
    }

    [HttpPost("Search")]
    [Authorize(Roles = "ContentStore.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        var result = await _service.Search(param);
        return Ok(result);
    }

    [HttpGet("List")]
    [Authorize(Roles = "ContentStore.Search")]
    public async Task<IActionResult> List([FromQuery] ContentAuthorListRequest request)
    {
        var result = await _service.List(request);
        return Ok(result);
    }

    [HttpGet("GetById/{id}")]
    [Authorize(Roles = "ContentStore.Search")]
    public async Task<IActionResult> GetById(int id)
    {
        var result = await _service.GetById(id);
        if (result == null)
            return NotFound();

        return Ok(result);
    }

    [HttpPost("CreateOrUpdate")]
    [Authorize(Roles = "ContentStore.ManageAuthor")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] ContentAuthorModel model)
    {
        // isNew is worked out from the model as sent, before Save runs. An Id not above zero, such
        // as 0, counts as a create and selects 201. Id 12 selects 200, and a null model yields
        // false and also 200.
        bool isNew = model != null && !(model.Id > 0);

        var result = await _service.Save(model, Actor());
        return FromResult(result, statusCode: isNew ? 201 : 200);
    }

    [HttpDelete("Delete/{id}")]
    [Authorize(Roles = "ContentStore.ManageAuthor")]
    public async Task<IActionResult> Delete(int id)
    {
        // Delete takes only the route id and passes 200 as its success status.
        var result = await _service.Delete(id, Actor());
        return FromResult(result, statusCode: 200);
    }
}
