/*
 * Writes and reads content run logs, and lists service pages through a second service. Append
 * needs the ContentStore.Draft role, while the read endpoints need ContentStore.Search. Appending
 * uses Actor() and FromResult. The read endpoints return data directly and map a missing log to
 * 404.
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
public class ContentRunLogController : ContentStoreControllerBase
{
    private readonly IContentRunLogService _service;
    private readonly IContentServicePageService _servicePages;

    public ContentRunLogController(IContentRunLogService service, IContentServicePageService servicePages)
    {
        _service = service;
        _servicePages = servicePages;
    }

    /// <summary>
    /// Ghi nhật ký chạy dịch vụ.
    /// </summary>
    [HttpPost("Append")]
    [Authorize(Roles = "ContentStore.Draft")]
    public async Task<IActionResult> Append([FromBody] ContentRunLogModel model)
    {
        var result = await _service.Append(model, Actor());
        // A successful append answers 201 instead of the default 200, and a failed one uses the
        // error-code status.
        return FromResult(result, 201);
    }

    /// <summary>
    /// Danh sách nhật ký gần đây.
    /// </summary>
    [HttpGet("Recent")]
    [Authorize(Roles = "ContentStore.Search")]
    public async Task<IActionResult> Recent([FromQuery] int limit = 20)
    {
        // When the query omits limit it is 20. Any other value, including zero or a negative
        // number, is passed to the service unchecked.
        var logs = await _service.Recent(limit);
        return Ok(logs);
    }

    /// <summary>
    /// Tra cứu nhật ký theo ID.
    /// </summary>
    [HttpGet("GetById/{id}")]
    [Authorize(Roles = "ContentStore.Search")]
    public async Task<IActionResult> GetById(int id)
    {
        var item = await _service.GetById(id);
        // The service signals a missing log with null, which becomes a 404 with no body.
        if (item == null) return NotFound();
        return Ok(item);
    }

    /// <summary>
    /// Danh sách trang dịch vụ.
    /// </summary>
    [HttpGet("ServicePages")]
    [Authorize(Roles = "ContentStore.Search")]
    public async Task<IActionResult> ServicePages()
    {
        var pages = await _servicePages.List();
        return Ok(pages);
    }
}
