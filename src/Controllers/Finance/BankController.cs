/*
 * Serves the bank reference list under api/Bank: searching, listing, suggesting, reading,
 * creating, updating and deleting banks through IBankService, plus a seeding action that calls
 * BankSeedService. Unlike the bank account controller, failures here are logged with the exception
 * and answered with 400 and a BaseResult holding Result.Failed and a fixed message, so exception
 * text reaches the client only from InitializeBankData. Each action makes one service call, and
 * the only shared state is the three injected references. GetAll wraps its list in a success/data
 * envelope, while the other actions return the service result unchanged.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Finance
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class BankController : ControllerBase
    {
        private readonly IBankService _bankService;
        /// <summary>
        /// This field is taken as the concrete class rather than an interface, so that class must
        /// itself be registered in the container for this controller to be constructed.
        /// </summary>
        private readonly BankSeedService _bankSeedService;
        private readonly ILogger<BankController> _logger;

        public BankController(IBankService bankService, BankSeedService bankSeedService, ILogger<BankController> logger)
        {
            _bankService = bankService;
            _bankSeedService = bankSeedService;
            _logger = logger;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "Bank.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            try
            {
                var result = await _bankService.Search(param);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // The message is a structured logging template, and passing ex as the first
                // argument keeps the stack trace in the log entry.
                _logger.LogError(ex, "Error occurred while searching banks");
                return BadRequest(new BaseResult { Result = Result.Failed, Message = "Có lỗi xảy ra khi tìm kiếm ngân hàng" });
            }
        }

        /// <summary>
        /// This action has no role attribute, so any authenticated caller can list banks; the same
        /// holds for SugBank.
        /// </summary>
        [HttpGet("GetAll")]
        public async Task<IActionResult> GetAll()
        {
            try
            {
                var result = await _bankService.GetAll();
                // The response is shaped as {"success": true, "data": [...]}, so clients read the
                // list from data, unlike Search, whose result is returned unwrapped.
                return Ok(new { success = true, data = result });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while getting banks");
                return BadRequest(new BaseResult { Result = Result.Failed, Message = "Có lỗi xảy ra khi lấy danh sách ngân hàng" });
            }
        }

        [HttpPost("InitializeBankData")]
        [Authorize(Roles = "Bank.InitializeBankData")]
        public async Task<IActionResult> InitializeBankData()
        {
            try
            {
                // This action reports success whenever SeedBankDataAsync completes without
                // throwing; what a repeated call does is left to that service.
                await _bankSeedService.SeedBankDataAsync();
                return Ok(new BaseResult { Result = Result.Success, Message = "Dữ liệu ngân hàng đã được khởi tạo thành công" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while initializing bank data");
                // This is the only failure path in this controller that appends ex.Message to the
                // text sent to the client.
                return BadRequest(new BaseResult { Result = Result.Failed, Message = "Có lỗi xảy ra khi khởi tạo dữ liệu ngân hàng: " + ex.Message });
            }
        }

        [HttpGet("GetById/{id}")]
        [Authorize(Roles = "Bank.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            try
            {
                var result = await _bankService.GetById(id);
                // A null from the service means no bank has that id, and it is answered with 404
                // and Result.NotFound; thrown errors still go to the logged 400 below.
                if (result == null)
                {
                    return NotFound(new BaseResult { Result = Result.NotFound, Message = "Không tìm thấy ngân hàng" });
                }
                return Ok(result);
            }
            catch (Exception ex)
            {
                // {Id} is a named placeholder filled from id, so log stores can filter on the
                // value, for example Id = 7.
                _logger.LogError(ex, "Error occurred while getting bank by id: {Id}", id);
                return BadRequest(new BaseResult { Result = Result.Failed, Message = "Có lỗi xảy ra khi lấy thông tin ngân hàng" });
            }
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "Bank.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] BankModel model)
        {
            // Validation and the user lookup run before the try, so only exceptions from the
            // service call are caught and logged below.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Lấy thông tin người dùng hiện tại từ token
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            // The request is rejected when the token yields a non-positive id or an empty user
            // name, for example UpdatedBy = 0, before any write is attempted.
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            try
            {
                var result = await _bankService.CreateOrUpdate(model);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while creating or updating bank");
                return BadRequest(new BaseResult { Result = Result.Failed, Message = "Có lỗi xảy ra khi tạo/cập nhật ngân hàng" });
            }
        }

        [HttpPost("Create")]
        [Authorize(Roles = "Bank.Create")]
        public async Task<IActionResult> Create([FromBody] BankModel model)
        {
            try
            {
                // Create and Update pass the model on without stamping the audit fields from the
                // token, so UpdatedBy stays as the client sent it.
                if (!ModelState.IsValid)
                {
                    return BadRequest(new BaseResult { Result = Result.NotFound, Message = "Dữ liệu không hợp lệ" });
                }

                var result = await _bankService.Create(model);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while creating bank");
                return BadRequest(new BaseResult { Result = Result.Failed, Message = "Có lỗi xảy ra khi tạo ngân hàng" });
            }
        }

        [HttpPut("Update")]
        [Authorize(Roles = "Bank.Update")]
        public async Task<IActionResult> Update([FromBody] BankModel model)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return BadRequest(new BaseResult { Result = Result.NotFound, Message = "Dữ liệu không hợp lệ" });
                }

                var result = await _bankService.Update(model);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while updating bank");
                return BadRequest(new BaseResult { Result = Result.Failed, Message = "Có lỗi xảy ra khi cập nhật ngân hàng" });
            }
        }

        [HttpDelete("Delete/{id}")]
        [Authorize(Roles = "Bank.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            try
            {
                var result = await _bankService.Delete(id);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while deleting bank: {Id}", id);
                return BadRequest(new BaseResult { Result = Result.Failed, Message = "Có lỗi xảy ra khi xóa ngân hàng" });
            }
        }

        [HttpGet("SugBank")]
        public async Task<IActionResult> SugBank([FromQuery] string keyword = "", [FromQuery] int limit = 20)
        {
            try
            {
                // An omitted query defaults to keyword "" and limit 20, so GET
                // api/Bank/SugBank?keyword=viet calls SugBank("viet", 20).
                var result = await _bankService.SugBank(keyword, limit);
                return Ok(result);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while suggesting banks");
                return BadRequest(new BaseResult { Result = Result.Failed, Message = "Có lỗi xảy ra khi gợi ý ngân hàng" });
            }
        }
    }
}
