/*
 * Forwards URL record lookup, search and info updates to IUrlRecordService, each behind its own
 * UrlRecord role on top of the class-level authentication requirement. Results are returned with
 * 200 exactly as the service produces them, and nothing here catches exceptions.
 */
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.Services.Cms;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;

namespace Soldevel.BackEnd.Controllers.Cms
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class UrlRecordController : ControllerBase
    {
        private readonly IUrlRecordService _urlRecordService;

        public UrlRecordController(IUrlRecordService urlRecordService)
        {
            _urlRecordService = urlRecordService;
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "UrlRecord.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            // The id comes from the query string, as GetById?id=5, because it is a simple
            // parameter that is not in the route template.
            var data = await _urlRecordService.GetById(id);
            return Ok(data);
        }

        [HttpPost("search")]
        [Authorize(Roles = "UrlRecord.Search")]
        public async Task<IActionResult> Search([FromBody] Lada.Framework.DTO.SmartTable.SmartTableParam param)
        {
            var result = await _urlRecordService.Search(param);
            return Ok(result);
        }

        [HttpPut("UpdateInfo")]
        [Authorize(Roles = "UrlRecord.UpdateInfo")]
        public async Task<IActionResult> UpdateInfo([FromBody] UrlRecordUpdateModel model)
        {
            // An invalid model stops here with the validation errors as the 400 body, before the
            // service is called.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var result = await _urlRecordService.UpdateUrlRecordInfo(model);
            return Ok(result);
        }

    }
}
