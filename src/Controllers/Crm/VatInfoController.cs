/*
 * Exposes search, lookup, create-or-update, delete and set-as-default for customer VAT
 * information, each gated by its own VatInfo.* role and handed to the VAT info service. Failures
 * detected in the controller are reported as error results inside a 200 response rather than as
 * HTTP error codes. Only SetAsDefault passes the caller to the service; CreateOrUpdate checks that
 * a caller exists but sends only the model.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Crm
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class VatInfoController : ControllerBase
    {
        private readonly IVatInfoService _vatInfoService;

        public VatInfoController(IVatInfoService vatInfoService)
        {
            _vatInfoService = vatInfoService;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "VatInfo.Search")]
        public async Task<ActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _vatInfoService.Search(param);
            return Ok(result);
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "VatInfo.GetById")]
        public async Task<ActionResult> GetById(int id)
        {
            var result = await _vatInfoService.GetByIdAsync(id);
            return Ok(result);
        }

        [HttpGet("GetDefaultByCustomerId")]
        [Authorize(Roles = "VatInfo.GetDefaultByCustomerId")]
        public async Task<ActionResult> GetDefaultByCustomerId(int customerId)
        {
            // Looks up by customer id rather than by VAT record id; both ids come from the query
            // string.
            var result = await _vatInfoService.GetDefaultByCustomerIdAsync(customerId);
            return Ok(result);
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "VatInfo.CreateOrUpdate")]
        public async Task<ActionResult<Soldevel.BackEnd.Infrastructures.DTO.Results.Crm.VatInfoResult>> CreateOrUpdate([FromBody] VatInfoModel model)
        {
            var result = new Soldevel.BackEnd.Infrastructures.DTO.Results.Crm.VatInfoResult();
            // The validation check and the caller check run in order, and each stops the request
            // with an Error result and a fixed message. The service is called only when both pass.
            if (!ModelState.IsValid)
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Yêu cầu không hợp lệ";
                return Ok(result);
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Không xác định được người dùng";
                return Ok(result);
            }

            // The service's result replaces the local one, so its Result and Message are what the
            // client receives.
            result = await _vatInfoService.CreateOrUpdateAsync(model);
            return Ok(result);
        }

        [HttpDelete("Delete")]
        [Authorize(Roles = "VatInfo.Delete")]
        public async Task<ActionResult> Delete(int id)
        {
            // The id comes from the query string of the DELETE request.
            var result = await _vatInfoService.DeleteAsync(id);
            return Ok(result);
        }

        [HttpPut("SetAsDefault")]
        [Authorize(Roles = "VatInfo.SetAsDefault")]
        public async Task<ActionResult<Lada.Framework.DTO.BaseResult>> SetAsDefault(int id)
        {
            var result = new Lada.Framework.DTO.BaseResult();
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Không xác định được người dùng";
                return Ok(result);
            }

            // The whole current-user object is passed to the service, unlike in CreateOrUpdate.
            result = await _vatInfoService.SetAsDefaultAsync(id, currentUser);
            return Ok(result);
        }
    }
}
