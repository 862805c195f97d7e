/*
 * Exposes bank account operations under api/BankAccount. Each action passes its bound input to the
 * injected IBankAccountService and returns the service result with a 200 response. Every action
 * runs inside a try block that turns any exception into a 500 response whose message carries the
 * exception text. Actions that record who acted, CreateOrUpdate and ImportStatement, first read
 * the caller from the token claims via UserHelper and reply 401 when no user can be resolved. The
 * controller keeps no state of its own beyond the service reference.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.DTO.SmartTable;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Finance
{
    /// <summary>
    /// The class-level Authorize requires an authenticated caller for every action, and each
    /// per-action Roles attribute adds a role check on top, so an action without one, such as
    /// Search, needs only a valid login.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class BankAccountController : ControllerBase
    {
        private readonly IBankAccountService _bankAccountService;
        
        public BankAccountController(IBankAccountService bankAccountService)
        {
            _bankAccountService = bankAccountService;
        }
        [HttpPost("Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            try
            {
                var result = await _bankAccountService.Search(param);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Lỗi hệ thống: " + ex.Message });
            }
        }

        [HttpGet("{id}")]
        [Authorize(Roles = "BankAccount.View")]
        public async Task<IActionResult> GetById(int id)
        {
            try
            {
                var result = await _bankAccountService.GetById(id);
                return Ok(result);
            }
            catch (ArgumentException ex)
            {
                // This catch is declared before the general one so that a service
                // ArgumentException maps to 404 with its message instead of 500; C# rejects the
                // reverse order because the general clause would make this one unreachable.
                return NotFound(new { message = ex.Message });
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Lỗi hệ thống: " + ex.Message });
            }
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "BankAccount.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] BankAccountModel model)
        {
            try
            {
                // Lấy thông tin người dùng hiện tại từ token
                var currentUser = UserHelper.GetCurrentUser(User);
                // The user check runs before model validation, so an unidentified caller gets 401
                // even when the body is also invalid.
                if (currentUser == null)
                {
                    return Unauthorized(new { message = "Không thể xác định người dùng hiện tại" });
                }
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Thiết lập thông tin người cập nhật
                model.UpdatedBy = currentUser.UserId;
                model.UpdatedByUserName = currentUser.UserName;

                // The audit fields set just above overwrite any UpdatedBy or UpdatedByUserName
                // sent in the body, so they always come from the token; apart from that, the model
                // reaches the service as bound.
                var result = await _bankAccountService.CreateOrUpdate(model);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Lỗi hệ thống: " + ex.Message });
            }
        }

        [HttpDelete("{id}")]
        [Authorize(Roles = "BankAccount.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            try
            {
                var result = await _bankAccountService.Delete(id);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Lỗi hệ thống: " + ex.Message });
            }
        }

        /// <summary>
        /// FromForm binds the model from form fields (form-encoded or multipart) rather than from a
        /// JSON body, so clients must post form data to this route.
        /// </summary>
        [HttpPost("ImportStatement")]
        [Authorize(Roles = "BankAccount.ImportStatement")]
        public async Task<IActionResult> ImportStatement([FromForm] BankStatementImportModel model)
        {
            try
            {
                // Lấy thông tin người dùng hiện tại từ token
                var currentUser = UserHelper.GetCurrentUser(User);
                if (currentUser == null)
                {
                    return Unauthorized(new { message = "Không thể xác định người dùng hiện tại" });
                }

                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Unlike CreateOrUpdate, the caller's id and user name are passed as separate
                // arguments instead of being written onto the model.
                var result = await _bankAccountService.ImportBankStatement(model, currentUser.UserId, currentUser.UserName);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Lỗi hệ thống: " + ex.Message });
            }
        }

        [HttpPost("SearchTransactions")]
        [Authorize(Roles = "BankAccount.SearchTransactions")]
        public async Task<IActionResult> SearchTransactions([FromBody] SmartTableParam param)
        {
            try
            {
                var result = await _bankAccountService.SearchTransactions(param);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Lỗi hệ thống: " + ex.Message });
            }
        }

        [HttpGet("GetActiveAccounts")]
        [Authorize(Roles = "BankAccount.View")]
        public async Task<IActionResult> GetActiveAccounts()
        {
            try
            {
                var result = await _bankAccountService.GetActiveAccounts();
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Lỗi hệ thống: " + ex.Message });
            }
        }

        [HttpPost("SearchImportHistory")]
        [Authorize(Roles = "BankAccount.SearchImportHistory")]
        public async Task<IActionResult> SearchImportHistory([FromBody] SmartTableParam param)
        {
            try
            {
                var result = await _bankAccountService.SearchImportHistory(param);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Lỗi hệ thống: " + ex.Message });
            }
        }

        [HttpPut("UpdateBalance")]
        [Authorize(Roles = "BankAccount.UpdateBalance")]
        public async Task<IActionResult> UpdateBalance([FromBody] UpdateBalanceModel model)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // The two body fields are passed straight through, so {"AccountId": 3,
                // "NewBalance": 1250.50} becomes UpdateBalance(3, 1250.50).
                var result = await _bankAccountService.UpdateBalance(model.AccountId, model.NewBalance);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = "Lỗi hệ thống: " + ex.Message });
            }
        }
    }

    /// <summary>
    /// Request body for UpdateBalance; both properties are non-nullable value types, so a body that
    /// omits one binds it as 0.
    /// </summary>
    public class UpdateBalanceModel
    {
        public int AccountId { get; set; }
        public decimal NewBalance { get; set; }
    }
}
