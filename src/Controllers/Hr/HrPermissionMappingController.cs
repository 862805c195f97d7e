/*
 * Exposes HTTP endpoints under api/hr/permission-mapping that pass reads and saves to the injected
 * mapping service, and lists the EmployeeCategory values. Every action needs an authenticated
 * caller, and saving also needs a role.
 */
using System.Linq;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Hr
{
    [ApiController]
    [Route("api/hr/permission-mapping")]
    [Authorize]
    public class HrPermissionMappingController : ControllerBase
    {
        private readonly IHrPermissionMappingService _hrPermissionMappingService;

        public HrPermissionMappingController(IHrPermissionMappingService hrPermissionMappingService)
        {
            _hrPermissionMappingService = hrPermissionMappingService;
        }

        [HttpGet("")]
        public async Task<IActionResult> GetAll()
        {
            var result = await _hrPermissionMappingService.GetAllAsync();
            return Ok(result);
        }

        [HttpPost("")]
        [Authorize(Roles = "HrPermissionMapping.SaveMapping")]
        public async Task<IActionResult> SaveMapping([FromBody] UpdateHrPermissionMappingModel model)
        {
            // The acting user's id is passed to the service along with the mapping.
            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _hrPermissionMappingService.SaveAsync(model, currentUser.UserId);
            return Ok(result);
        }

        [HttpGet("categories")]
        public IActionResult GetCategories()
        {
            // Each enum member becomes a value and label pair, with the integer value and its
            // description, ordered by underlying value.
            var categories = Enum.GetValues<EmployeeCategory>()
                .Select(e => new { value = (int)e, label = e.GetDescription() })
                .ToList();
            return Ok(categories);
        }
    }
}
