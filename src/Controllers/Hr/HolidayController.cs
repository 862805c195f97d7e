/*
 * Serves holidays over HTTP: role-gated search, save and delete, plus a lookup by year that any
 * signed-in user may call. Each action forwards to IHolidayService and returns the result with
 * 200.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Hr
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class HolidayController : ControllerBase
    {
        private readonly IHolidayService _service;

        public HolidayController(IHolidayService service)
        {
            _service = service;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "Holiday.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _service.SearchAsync(param);
            return Ok(result);
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "Holiday.Create")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] HolidayModel model)
        {
            // The caller's id and name overwrite any UpdatedBy values the client sent, so the
            // service always sees the signed-in user. One CreateOrUpdateAsync call handles new and
            // existing holidays, and Holiday.Create alone gates both.
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            var result = await _service.CreateOrUpdateAsync(model);
            return Ok(result);
        }

        [HttpPost("Delete")]
        [Authorize(Roles = "Holiday.Delete")]
        public async Task<IActionResult> Delete([FromQuery] Guid id)
        {
            var result = await _service.DeleteAsync(id);
            return Ok(result);
        }

        /// <summary>
        /// Lấy danh sách ngày lễ theo năm
        /// </summary>
        [HttpGet("GetByYear")]
        public async Task<IActionResult> GetByYear([FromQuery] int year)
        {
            // There is no role attribute here, so the class-level [Authorize] is the only check,
            // and an absent year query binds to 0 and is passed on unchanged.
            var result = await _service.GetByYearAsync(year);
            return Ok(result);
        }
    }
}
