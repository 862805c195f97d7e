/*
 * Searches, lists, creates and updates the status of content topics. Search takes a
 * SmartTableParam body and List binds its request from the query string, and both return the
 * service value directly with 200 under ContentStore.Search. Create and UpdateStatus need
 * ContentStore.Draft, pass the caller from Actor(), and map the service result to an HTTP status
 * through FromResult.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.DTO.SmartTable;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.ContentStore;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class ContentTopicController : ContentStoreControllerBase
{
    private readonly IContentTopicService _service;

    public ContentTopicController(IContentTopicService service)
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
    public async Task<IActionResult> List([FromQuery] ContentTopicListRequest request)
    {
        // Each property of ContentTopicListRequest is bound from a query string parameter of the
        // same name.
        var topics = await _service.List(request);
        return Ok(topics);
    }

    [HttpPost("Create")]
    [Authorize(Roles = "ContentStore.Draft")]
    public async Task<IActionResult> Create([FromBody] List<ContentTopicModel> topics)
    {
        // The whole list of topics goes to the service in one call together with a single actor.
        var result = await _service.Create(topics, Actor());
        // Success answers 201, and a failure takes its status from the error code.
        return FromResult(result, StatusCodes.Status201Created);
    }

    [HttpPost("UpdateStatus")]
    [Authorize(Roles = "ContentStore.Draft")]
    public async Task<IActionResult> UpdateStatus([FromBody] ContentTopicStatusModel model)
    {
        var result = await _service.UpdateStatus(model, Actor());
        return FromResult(result);
    }
}
