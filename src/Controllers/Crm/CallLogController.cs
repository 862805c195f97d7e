using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Crm
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class CallLogController : ControllerBase
    {
        private readonly ICallLogService _callLogService;

        public CallLogController(ICallLogService callLogService)
        {
            _callLogService = callLogService;
        }

        /// <summary>
        /// Tìm kiếm call log
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        [HttpPost("Search")]
        [Authorize(Roles = "CallLog.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _callLogService.Search(param);
            return Ok(result);
        }

        /// <summary>
        /// Lấy chi tiết call log theo ID
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("GetById/{id}")]
        [Authorize(Roles = "CallLog.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            var result = await _callLogService.GetById(id);
            if (result == null)
            {
                return NotFound("Không tìm thấy call log");
            }
            return Ok(result);
        }

        /// <summary>
        /// Tạo mới hoặc cập nhật call log
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "CallLog.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] CallLogModel model)
        {
            // Rejects the body before the user fields are overwritten, so validation applies to
            // the client's values.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Lấy thông tin user từ token
            var user = UserHelper.GetCurrentUser(User);
            // Any UpdatedBy or UpdatedByUserName sent by the client is overwritten with the token
            // user before the check below.
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;

            // Đảm bảo UpdatedBy và UpdatedByUserName luôn có giá trị
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            var result = await _callLogService.CreateOrUpdate(model);
            return Ok(result);
        }

        /// <summary>
        /// Tạo mới call log
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost("Create")]
        [Authorize(Roles = "CallLog.Create")]
        public async Task<IActionResult> Create([FromBody] CallLogModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Lấy thông tin user từ token
            var user = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;
            // Create also stamps the creator, which CreateOrUpdate leaves as sent by the client.
            model.CreatedBy = user.UserId;
            model.CreatedByUserName = user.UserName;

            // Đảm bảo UpdatedBy và UpdatedByUserName luôn có giá trị
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            var result = await _callLogService.Create(model);
            return Ok(result);
        }

        /// <summary>
        /// Xóa call log
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete("Delete/{id}")]
        [Authorize(Roles = "CallLog.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            // Lấy thông tin user từ token
            var user = UserHelper.GetCurrentUser(User);

            // Kiểm tra user có hợp lệ không
            if (user.UserId <= 0 || string.IsNullOrEmpty(user.UserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            var result = await _callLogService.Delete(id);
            return Ok(result);
        }

        /// <summary>
        /// Cập nhật trạng thái Lead
        /// </summary>
        /// <param name="id"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPut("UpdateLeadStatus/{id}")]
        [Authorize(Roles = "CallLog.UpdateLeadStatus")]
        public async Task<IActionResult> UpdateLeadStatus(int id, [FromBody] CallLogModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Lấy thông tin user từ token
            var user = UserHelper.GetCurrentUser(User);

            // Kiểm tra user có hợp lệ không
            if (user.UserId <= 0 || string.IsNullOrEmpty(user.UserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            // Loads the stored record first so only the fields set below change; saving the
            // request model instead would overwrite every field with client values.
            var existingCallLog = await _callLogService.GetById(id);
            if (existingCallLog == null)
            {
                return NotFound("Không tìm thấy call log");
            }

            // Chỉ cập nhật LeadStatus và StatusContent
            existingCallLog.LeadStatus = model.LeadStatus;
            existingCallLog.StatusContent = model.StatusContent;
            existingCallLog.UpdatedBy = user.UserId;
            existingCallLog.UpdatedByUserName = user.UserName;

            // Saved through CreateOrUpdate with the loaded record, so the record keeps its id and
            // is updated in place.
            var result = await _callLogService.CreateOrUpdate(existingCallLog);
            return Ok(result);
        }

        /// <summary>
        /// Lấy call log theo số điện thoại
        /// </summary>
        /// <param name="phoneNumber"></param>
        /// <returns></returns>
        [HttpGet("GetByPhoneNumber/{phoneNumber}")]
        [Authorize(Roles = "CallLog.GetByPhoneNumber")]
        public async Task<IActionResult> GetByPhoneNumber(string phoneNumber)
        {
            // Only null or empty is rejected; a whitespace-only number reaches the search.
            if (string.IsNullOrEmpty(phoneNumber))
            {
                return BadRequest("Số điện thoại không được để trống");
            }

            // Builds a search on the number as its keyword and returns only the first page of 50 rows,
            // so a number with more calls is cut off in the list while the total can still count
            // them all.
            var param = new SmartTableParam
            {
                Search = new Search
                {
                    PredicateObject = Newtonsoft.Json.Linq.JObject.FromObject(new { Keyword = phoneNumber })
                },
                Pagination = new Pagination
                {
                    PageIndex = 1,
                    PageSize = 50
                }
            };

            var result = await _callLogService.Search(param);
            return Ok(result);
        }

        /// <summary>
        /// Thống kê call log
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        [HttpGet("Statistics")]
        [Authorize(Roles = "CallLog.Statistics")]
        public async Task<IActionResult> GetStatistics([FromQuery] DateTime? startDate, [FromQuery] DateTime? endDate)
        {
            // With no dates given both values are null, and the filter is handed on to the service
            // as is. Page size int.MaxValue loads every matching row into memory so the sums below
            // cover the whole period, not one page.
            var param = new SmartTableParam
            {
                Search = new Search
                {
                    PredicateObject = Newtonsoft.Json.Linq.JObject.FromObject(new { TimeStart = startDate, TimeEnd = endDate })
                },
                Pagination = new Pagination
                {
                    PageIndex = 1,
                    PageSize = int.MaxValue
                }
            };

            var result = await _callLogService.Search(param);

            var statistics = new
            {
                TotalCalls = result.TotalRecord,
                TotalDuration = result.Items.Sum(x =>
                {
                    // Duration is a string; any value TimeSpan cannot parse counts as zero
                    // minutes. For example "00:02:30" adds 2.5.
                    if (TimeSpan.TryParse(x.Duration, out var duration))
                        return duration.TotalMinutes;
                    return 0;
                }),
                TotalCost = result.Items.Sum(x => x.BillCost ?? 0),
                LeadStatusStats = result.Items.GroupBy(x => x.LeadStatus).Select(g => new { Status = g.Key.ToString(), Count = g.Count() }),
                CallTypeStats = result.Items.GroupBy(x => x.CallType).Select(g => new { Type = g.Key, Count = g.Count() })
            };

            return Ok(statistics);
        }
    }
}
