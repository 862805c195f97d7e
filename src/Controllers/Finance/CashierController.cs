/*
 * Handles cashier work under api/Cashier: searching, collecting and listing orders, each tied to
 * the calling user, whose id is read from the token and handed to ICashierService. Every action
 * answers 400 when no user can be resolved, or when the user has a non-positive id or an empty
 * name. The actions have no try/catch, so service exceptions propagate to the request pipeline.
 */
using Lada.Framework.DTO.SmartTable;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Controllers.Finance
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class CashierController : ControllerBase
    {
        private readonly ICashierService _cashierService;

        public CashierController(ICashierService cashierService)
        {
            _cashierService = cashierService;
        }

        /// <summary>
        /// Because of ApiController, the complex SmartTableParam parameter is bound from the JSON
        /// body even without FromBody, and the caller's id is passed along with it.
        /// </summary>
        [HttpPost("Search")]
        [Authorize(Roles = "Cashier.Search")]
        public async Task<IActionResult> Search(SmartTableParam param)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không có người dùng");
            }
            if (currentUser.UserId <= 0 || string.IsNullOrEmpty(currentUser.UserName))
            {
                return BadRequest("Không xác định được người dùng");
            }
            var result = await _cashierService.Search(param, currentUser.UserId);

            return Ok(result);
        }

        [HttpPost("Collect")]
        [Authorize(Roles = "Cashier.CollectCashier")]
        public async Task<IActionResult> CollectCashier([FromBody] CollectCashierModel model)
        {
            // Here validation comes before the user check, so an invalid body gets the ModelState
            // 400 even when the caller is unidentified.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không có người dùng");
            }
            if (currentUser.UserId <= 0 || string.IsNullOrEmpty(currentUser.UserName))
            {
                return BadRequest("Không xác định được người dùng");
            }
            // The token values overwrite any audit fields sent in the body, so the recorded
            // collector is always the caller.
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            var result = await _cashierService.CollectCashier(model);

            return Ok(result);
        }

        /// <summary>
        /// The body is a bare JSON number, for example 12, and both that id and the caller's own id
        /// from the token go to the service.
        /// </summary>
        [HttpPost("GetOrders")]
        [Authorize(Roles = "Cashier.Search")]
        public async Task<IActionResult> GetOrders([FromBody] int userId)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không có người dùng");
            }
            if (currentUser.UserId <= 0 || string.IsNullOrEmpty(currentUser.UserName))
            {
                return BadRequest("Không xác định được người dùng");
            }
            var result = await _cashierService.GetOrders(userId, currentUser.UserId);
            return Ok(result);
        }
    }
}
