using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Models.AI;
using Soldevel.BackEnd.Infrastructures.Services.AI;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.AI
{
    /// <summary>
    /// Quản lý nhà cung cấp AI: danh sách, thêm/sửa, xóa, bật/tắt, đặt mặc định, đồng bộ models.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class AiProviderController : ControllerBase
    {
        private readonly IAiProviderService _aiProviderService;

        public AiProviderController(IAiProviderService aiProviderService)
        {
            _aiProviderService = aiProviderService;
        }

        /// <summary>
        /// Tìm kiếm nhà cung cấp AI
        /// </summary>
        [HttpPost("Search")]
        [Authorize(Roles = "AiProvider.Search")]
        public async Task<ActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _aiProviderService.SearchAsync(param);
            return Ok(result);
        }

        /// <summary>
        /// Lấy thông tin nhà cung cấp AI theo Id
        /// </summary>
        [HttpGet("GetById")]
        [Authorize(Roles = "AiProvider.GetById")]
        public async Task<ActionResult> GetById(int id)
        {
            var result = await _aiProviderService.GetByIdAsync(id);
            return result == null ? NotFound() : Ok(result);
        }

        /// <summary>
        /// Tạo mới hoặc cập nhật nhà cung cấp AI (tạo mới hoặc đổi API key thì tự đồng bộ models)
        /// </summary>
        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "AiProvider.CreateOrUpdate")]
        public async Task<ActionResult> CreateOrUpdate([FromBody] AiProviderModel model)
        {
            try
            {
                var result = await _aiProviderService.CreateOrUpdateAsync(model);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // The service refuses an unsafe address, a missing key protection, a re-pointed
                // provider without a new key and an unknown id by throwing with the user message.
                return BadRequest(new BaseResult { Result = Result.Fail, Message = ex.Message });
            }
        }

        /// <summary>
        /// Xóa nhà cung cấp AI
        /// </summary>
        [HttpDelete("Delete")]
        [Authorize(Roles = "AiProvider.Delete")]
        public async Task<ActionResult> Delete(int id)
        {
            var result = await _aiProviderService.DeleteAsync(id);
            return Ok(result);
        }

        /// <summary>
        /// Bật/tắt nhà cung cấp AI
        /// </summary>
        [HttpPut("ToggleActive")]
        [Authorize(Roles = "AiProvider.ToggleActive")]
        public async Task<ActionResult> ToggleActive(int id)
        {
            var result = await _aiProviderService.ToggleActiveAsync(id);
            return Ok(result);
        }

        /// <summary>
        /// Đặt nhà cung cấp AI mặc định
        /// </summary>
        [HttpPut("SetAsDefault")]
        [Authorize(Roles = "AiProvider.SetAsDefault")]
        public async Task<ActionResult> SetAsDefault(int id)
        {
            var result = await _aiProviderService.SetDefaultAsync(id);
            return Ok(result);
        }

        /// <summary>
        /// Đồng bộ danh sách models từ nhà cung cấp
        /// </summary>
        [HttpPost("SyncModels")]
        [Authorize(Roles = "AiProvider.SyncModels")]
        public async Task<ActionResult> SyncModels(int id)
        {
            var result = await _aiProviderService.SyncModelsAsync(id);
            return Ok(result);
        }

        /// <summary>
        /// Danh sách models đã đồng bộ của nhà cung cấp
        /// </summary>
        [HttpGet("GetModels")]
        [Authorize(Roles = "AiProvider.GetModels")]
        public async Task<ActionResult> GetModels(int id)
        {
            var result = await _aiProviderService.GetModelsAsync(id);
            return Ok(result);
        }
    }
}
