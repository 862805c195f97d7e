/*
 * Offers two tag lookups, keyword autocomplete and table search. Each sits behind its own "Tag.*"
 * role and calls ITagService directly.
 */
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Lada.Framework.DTO.SmartTable;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Cms;

[Route("api/[controller]")]
[ApiController]
[Authorize]
public class TagController : ControllerBase
{
    #region methods

    private readonly ITagService _tagService;

    public TagController(ITagService tagService)
    {
        _tagService = tagService;
    }

    [HttpGet("Autocomplete")]
    [Authorize(Roles = "Tag.Autocomplete")]
    public async Task<IActionResult> Autocomplete(string keyword)
    {
        // keyword binds from the query string, as in api/Tag/Autocomplete?keyword=du, and is
        // passed through unchanged.
        var result = await _tagService.TagAutocomplete(keyword);
        return Ok(result);
    }

    [HttpPost("Search")]
    [Authorize(Roles = "Tag.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        var result = await _tagService.Search(param);
        return Ok(result);
    }

    #endregion methods
}
