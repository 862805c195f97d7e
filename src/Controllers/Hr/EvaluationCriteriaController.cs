/*
 * Exposes evaluation criteria and their groups over HTTP. Each action forwards one request to
 * IEvaluationCriteriaService and wraps whatever it returns in a 200 response. Every action needs
 * an authenticated caller, from the class-level [Authorize], plus the EvaluationCriteria role
 * named on the action itself, and both checks must pass. Writes first resolve the caller through
 * UserHelper.GetCurrentUser and pass that user to the service with the model. Criteria can be
 * written through two route styles, the POST Search/CreateOrUpdate/Delete set and the verb-based
 * root routes, and both reach the same service methods.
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
    public class EvaluationCriteriaController : ControllerBase
    {
        private readonly IEvaluationCriteriaService _service;

        public EvaluationCriteriaController(IEvaluationCriteriaService service)
        {
            _service = service;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "EvaluationCriteria.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _service.SearchAsync(param);
            return Ok(result);
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "EvaluationCriteria.Create")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] EvaluationCriteriaModel model)
        {
            // A present, non-empty Id means an update, which needs EvaluationCriteria.Update on
            // top of the Create role the attribute already demanded. Without it the request ends
            // with Forbid before the service is called, while Id = Guid.Empty passes through as a
            // create even without Update.
            if (model.Id.HasValue && model.Id.Value != Guid.Empty && !User.IsInRole("EvaluationCriteria.Update"))
                return Forbid();
            var user = UserHelper.GetCurrentUser(User);
            // This repeats the guard's test to pick the service call, so null and Guid.Empty Ids
            // both become creates, and every request reaching the update branch has already passed
            // the Update role check.
            var result = model.Id.HasValue && model.Id.Value != Guid.Empty
                ? await _service.UpdateCriteriaAsync(model, user)
                : await _service.CreateCriteriaAsync(model, user);
            return Ok(result);
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "EvaluationCriteria.Search")]
        public async Task<IActionResult> GetById([FromQuery] Guid id)
        {
            var result = await _service.GetByIdAsync(id);
            return Ok(result);
        }

        /// <summary>
        /// The id comes from the query string on a POST. This action and DeleteCriteria at DELETE
        /// {id} both end in DeleteCriteriaAsync.
        /// </summary>
        [HttpPost("Delete")]
        [Authorize(Roles = "EvaluationCriteria.Delete")]
        public async Task<IActionResult> Delete([FromQuery] Guid id)
        {
            var result = await _service.DeleteCriteriaAsync(id);
            return Ok(result);
        }

        /// <summary>
        /// GET, POST and PUT on Groups share one path and differ only by HTTP verb, while DELETE
        /// carries the id in the path.
        /// </summary>
        [HttpGet("Groups")]
        [Authorize(Roles = "EvaluationCriteria.Search")]
        public async Task<IActionResult> GetGroups()
        {
            var result = await _service.GetGroupsAsync();
            return Ok(result);
        }

        [HttpPost("Groups")]
        [Authorize(Roles = "EvaluationCriteria.Create")]
        public async Task<IActionResult> CreateGroup([FromBody] EvaluationCriteriaGroupModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _service.CreateGroupAsync(model, user);
            return Ok(result);
        }

        [HttpPut("Groups")]
        [Authorize(Roles = "EvaluationCriteria.Update")]
        public async Task<IActionResult> UpdateGroup([FromBody] EvaluationCriteriaGroupModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _service.UpdateGroupAsync(model, user);
            return Ok(result);
        }

        [HttpDelete("Groups/{id}")]
        [Authorize(Roles = "EvaluationCriteria.Delete")]
        public async Task<IActionResult> DeleteGroup(Guid id)
        {
            var result = await _service.DeleteGroupAsync(id);
            return Ok(result);
        }

        [HttpGet("All")]
        [Authorize(Roles = "EvaluationCriteria.Search")]
        public async Task<IActionResult> GetAllCriteria()
        {
            var result = await _service.GetAllCriteriaAsync();
            return Ok(result);
        }
        [HttpGet("ByGroup/{groupId}")]
        [Authorize(Roles = "EvaluationCriteria.Search")]
        public async Task<IActionResult> GetCriteriaByGroup(Guid groupId)
        {
            var result = await _service.GetCriteriaByGroupAsync(groupId);
            return Ok(result);
        }

        /// <summary>
        /// With no template, this POST and the PUT below map to the controller's base route,
        /// api/EvaluationCriteria.
        /// </summary>
        [HttpPost]
        [Authorize(Roles = "EvaluationCriteria.Create")]
        public async Task<IActionResult> CreateCriteria([FromBody] EvaluationCriteriaModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _service.CreateCriteriaAsync(model, user);
            return Ok(result);
        }

        /// <summary>
        /// Unlike CreateOrUpdate, this calls UpdateCriteriaAsync whatever the model's Id holds, so
        /// the route the client picks decides between create and update.
        /// </summary>
        [HttpPut]
        [Authorize(Roles = "EvaluationCriteria.Update")]
        public async Task<IActionResult> UpdateCriteria([FromBody] EvaluationCriteriaModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _service.UpdateCriteriaAsync(model, user);
            return Ok(result);
        }

        [HttpDelete("{id}")]
        [Authorize(Roles = "EvaluationCriteria.Delete")]
        public async Task<IActionResult> DeleteCriteria(Guid id)
        {
            var result = await _service.DeleteCriteriaAsync(id);
            return Ok(result);
        }
    }
}
