/*
 * Exposes the sections of a training course over HTTP, each action gated by a role named after it,
 * such as "Section.Delete". Every endpoint delegates straight to ISectionService, with no agency
 * or ownership scope check. CreateOrUpdate stamps the caller's id and user name onto the model
 * before saving.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Training;
using Soldevel.BackEnd.Infrastructures.Services.Training;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Training
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class SectionController : ControllerBase
    {
        private readonly ISectionService _sectionService;

        public SectionController(ISectionService sectionService)
        {
            _sectionService = sectionService;
        }

        [HttpGet("GetByCourseId")]
        [Authorize(Roles = "Section.GetByCourseId")]
        public async Task<IActionResult> GetByCourseId(int courseId)
        {
            var result = await _sectionService.GetByCourseId(courseId);
            return Ok(result);
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "Section.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            var result = await _sectionService.GetById(id);
            return Ok(result);
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "Section.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] SectionModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            // Unlike the agency controllers, there is no check that the stamped id and name are
            // present.
            model.UpdatedByUserName = currentUser.UserName;

            var result = await _sectionService.CreateOrUpdate(model);
            return Ok(result);
        }

        [HttpDelete("Delete")]
        [Authorize(Roles = "Section.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            // Only the id is passed; no user is recorded for a delete.
            var result = await _sectionService.Delete(id);
            return Ok(result);
        }

        [HttpPost("Reorder")]
        [Authorize(Roles = "Section.Reorder")]
        public async Task<IActionResult> Reorder(int courseId, [FromBody] List<int> sectionIds)
        {
            var result = await _sectionService.Reorder(courseId, sectionIds);
            return Ok(result);
        }
    }
}
