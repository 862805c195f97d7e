/*
 * Exposes customer records over HTTP under api/Customer. This covers search, suggestions, export,
 * create and update, property updates, lookup, delete, lock and unlock, password setting, account
 * registration, and assignment of managers and co-managers. Every action sends its work to
 * ICustomerService. Most actions first read the caller with UserHelper.GetCurrentUser and either
 * stamp the caller's id and name onto the incoming model or pass the caller to the service as a
 * user object or a UserId. Each endpoint needs a named role, and some roles are shared between
 * endpoints, so renaming one role affects several actions.
 */
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Crm
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class CustomerController : ControllerBase
    {
        /// <summary>
        /// The only dependency; every action delegates to this service and returns its result as
        /// 200 OK.
        /// </summary>
        private readonly ICustomerService _customerService;

        public CustomerController(ICustomerService customerService)
        {
            _customerService = customerService;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "Customer.Search")]
        public async Task<IActionResult> Search([FromBody] Lada.Framework.DTO.SmartTable.SmartTableParam param)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // The read actions Search, Suggest, SugManagers and ExportExcel pass the caller's
            // UserId so the service knows who is asking.
            var result = await _customerService.Search(param, currentUser.UserId);
            return Ok(result);
        }

        [HttpGet("Suggest")]
        [Authorize(Roles = "Customer.Suggest")]
        public async Task<IActionResult> Suggest(string keyword)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _customerService.Suggest(keyword, currentUser.UserId);
            return Ok(result);
        }

        [HttpGet("SugManagers")]
        [Authorize(Roles = "Customer.Search")]
        public async Task<IActionResult> SugManagers(string keyword = "")
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _customerService.SugManagers(keyword, currentUser.UserId);
            return Ok(result);
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "Customer.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] Infrastructures.DTO.Models.Crm.CustomerModel customerModel)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            var user = UserHelper.GetCurrentUser(User);
            // The audit fields are stamped from the claims first and then checked. A user whose id
            // is 0 or below, or whose name is empty, is rejected with 400 before the service runs.
            customerModel.UpdatedBy = user.UserId;
            customerModel.UpdatedByUserName = user.UserName;
            if (customerModel.UpdatedBy <= 0 || string.IsNullOrEmpty(customerModel.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            var result = await _customerService.CreateOrUpdate(customerModel);
            return Ok(result);
        }

        [HttpPut("UpdateProp")]
        [Authorize(Roles = "Customer.UpdateProp")]
        public async Task<IActionResult> UpdateProp([FromBody] Infrastructures.DTO.Models.Crm.CustomerPropModel customerModel)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            var user = UserHelper.GetCurrentUser(User);
            // Same stamping and checking as CreateOrUpdate, applied to the narrower property
            // model.
            customerModel.UpdatedBy = user.UserId;
            customerModel.UpdatedByUserName = user.UserName;
            if (customerModel.UpdatedBy <= 0 || string.IsNullOrEmpty(customerModel.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            var result = await _customerService.UpdateCustomerProp(customerModel);
            return Ok(result);
        }

        [HttpGet("GetProp")]
        [Authorize(Roles = "Customer.GetProp")]
        public async Task<IActionResult> GetProp(int customerId, PropType propType)
        {
            var result = await _customerService.GetCustomerProp(customerId, propType);
            return Ok(result);
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "Customer.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            var result = await _customerService.GetById(id);
            return Ok(result);
        }
        [HttpDelete("Delete")]
        [Authorize(Roles = "Customer.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }
            var result = await _customerService.Delete(id, currentUser);

            return Ok(result);
        }

        [HttpPut("Lock")]
        [Authorize(Roles = "Customer.Lock")]
        public async Task<IActionResult> Lock([FromBody] Infrastructures.DTO.Models.Crm.CustomerStatusModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }
            // Only Id from the posted status model is used; the lock is attributed to the
            // signed-in user.
            var result = await _customerService.Lock(model.Id, currentUser);
            return Ok(result);
        }

        [HttpPut("UnLock")]
        [Authorize(Roles = "Customer.UnLock")]
        public async Task<IActionResult> UnLock([FromBody] Infrastructures.DTO.Models.Crm.CustomerStatusModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }
            var result = await _customerService.UnLock(model.Id, currentUser);
            return Ok(result);
        }

        [HttpPut("SetPassword")]
        [Authorize(Roles = "Customer.SetPassword")]
        public async Task<IActionResult> SetPassword([FromBody] Infrastructures.DTO.Models.Crm.CustomerSetPasswordModel model)
        {
            // The result object is created up front so the invalid-model path can fill it and
            // return it in the same shape as a service reply.
            var result = new Infrastructures.DTO.Results.Users.UserResult();
            if (!ModelState.IsValid)
            {
                result.Result = Result.Failed;
                result.Message = "Thông tin đặt lại mật khẩu chưa hợp lệ";
                // Every field's errors are flattened into ErrorList. For example, a missing
                // password plus a mismatched confirmation adds two entries.
                foreach (var error in ModelState.Values.SelectMany(v => v.Errors))
                {
                    result.ErrorList.Add(error.ErrorMessage);
                }
                // Invalid input is reported as 200 OK with Result.Failed, while a missing user is
                // reported as 400. Clients must therefore check both the status code and the
                // Result field.
                return Ok(result);
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            result = await _customerService.SetPassword(model, currentUser);

            return Ok(result);
        }

        [HttpPost("RegisterCustomerAccount")]
        [Authorize(Roles = "Customer.RegisterCustomerAccount")]
        public async Task<IActionResult> RegisterCustomerAccount([FromBody] Infrastructures.DTO.Models.Crm.RegisterCustomerAccountModel model)
        {
            // Same validation pattern as SetPassword, but it returns a RegisterResult and has its
            // own failure message.
            var result = new Infrastructures.DTO.Results.Users.RegisterResult();
            if (!ModelState.IsValid)
            {
                result.Result = Result.Failed;
                result.Message = "Thông tin tạo tài khoản chưa hợp lệ";
                foreach (var error in ModelState.Values.SelectMany(v => v.Errors))
                {
                    result.ErrorList.Add(error.ErrorMessage);
                }
                return Ok(result);
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            result = await _customerService.RegisterAccount(model, currentUser);

            return Ok(result);
        }

        [HttpGet("GetManagerById")]
        [Authorize(Roles = "Customer.GetManagerById")]
        public async Task<IActionResult> GetManagerById(int id)
        {
            var result = await _customerService.GetManagerById(id);
            return Ok(result);
        }

        [HttpPut("AssignManager")]
        [Authorize(Roles = "Customer.AssignManager")]
        public async Task<IActionResult> AssignManager(Infrastructures.DTO.Models.Crm.AssignManagerModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var requestedBy = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = requestedBy.UserId;
            model.UpdatedByUserName = requestedBy.UserName;
            // The literal false is a fixed second argument; BulkAssignManager calls a different
            // service method.
            var result = await _customerService.AssignManager(model, false);
            return Ok(result);
        }

        [HttpPut("BulkAssignManager")]
        [Authorize(Roles = "Customer.AssignManager")]
        public async Task<IActionResult> BulkAssignManager(Infrastructures.DTO.Models.Crm.BulkAssignManagerModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var requestedBy = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = requestedBy.UserId;
            model.UpdatedByUserName = requestedBy.UserName;
            var result = await _customerService.BulkAssignManager(model);
            return Ok(result);
        }

        [HttpPost("ExportExcel")]
        [Authorize(Roles = "Customer.ExportExcel")]
        public async Task<IActionResult> ExportExcel([FromBody] Lada.Framework.DTO.SmartTable.SmartTableParam param)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // Takes the same SmartTable parameter as Search and returns the service's export
            // result as JSON through Ok.
            var result = await _customerService.ExportExcel(param, currentUser.UserId);
            return Ok(result);
        }


        [HttpGet("GetCoManagers")]
        [Authorize(Roles = "Customer.GetById")]
        public async Task<IActionResult> GetCoManagers(int customerId)
        {
            var result = await _customerService.GetCoManagers(customerId);
            return Ok(result);
        }


        [HttpDelete("RemoveCoManager")]
        [Authorize(Roles = "Customer.AssignManager")]
        public async Task<IActionResult> RemoveCoManager(int coManagerId)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _customerService.RemoveCoManager(coManagerId, currentUser.UserId);
            return Ok(result);
        }
    }
}
