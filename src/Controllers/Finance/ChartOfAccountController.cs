/*
 * Exposes chart-of-account maintenance under api/ChartOfAccount by passing each request straight
 * to IChartOfAccountService and returning its result with 200. No action catches exceptions, so
 * service failures propagate to the pipeline's error handling.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

namespace Soldevel.BackEnd.Controllers.Finance
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class ChartOfAccountController : ControllerBase
    {
        private readonly IChartOfAccountService _service;

        public ChartOfAccountController(IChartOfAccountService service)
        {
            _service = service;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "ChartOfAccount.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _service.Search(param);
            return Ok(result);
        }

        [HttpGet("{id}")]
        [Authorize(Roles = "ChartOfAccount.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            var result = await _service.GetById(id);
            // A null result becomes a bare 404 with no body.
            if (result == null)
                return NotFound();
            return Ok(result);
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "ChartOfAccount.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] ChartOfAccountModel model)
        {
            // The audit fields are set from the token claims before saving and replace any values
            // sent in the body.
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            var result = await _service.CreateOrUpdate(model);
            return Ok(result);
        }

        [HttpDelete("{id}")]
        [Authorize(Roles = "ChartOfAccount.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            // The service result is returned with 200 whatever it reports, so callers must inspect
            // it to learn whether the delete took place.
            var result = await _service.Delete(id);
            return Ok(result);
        }

        [HttpPost("SeedData")]
        [Authorize(Roles = "ChartOfAccount.SeedData")]
        public async Task<IActionResult> SeedData()
        {
            // Seeding runs on demand for holders of the role, and, as with Delete, the outcome is
            // visible only inside the returned result.
            var result = await _service.SeedData();
            return Ok(result);
        }
    }
}
