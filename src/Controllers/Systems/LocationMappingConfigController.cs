/*
 * Reads and saves the admin-edited strategy for mapping customer addresses to a LocationId, kept
 * as one JSON value under a fixed app-config key. Save cleans the submitted order to distinct
 * values from 1 to 3, builds an enabled flag for each of the three options, and writes JSON shaped
 * {"order":[...],"enabled":{"1":...,"2":...,"3":...}} through the management service. Get reads
 * that value back and ParseOrDefault turns it into a model, falling back to defaults and filling
 * in missing options so the response always holds all three.
 */
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.AppConfig;
using Soldevel.BackEnd.Infrastructures.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Controllers.Systems
{
    /// <summary>
    /// Cấu hình chiến lược mapping địa chỉ → LocationId cho app khách.
    /// Admin chỉnh thứ tự ưu tiên + bật/tắt từng option.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class LocationMappingConfigController : ControllerBase
    {
        /// <summary>
        /// Shared by Get and Save, so both read and write the same config row.
        /// </summary>
        private const string StrategyKey = "Location.MappingStrategy";

        private readonly IAppConfigService _appConfigService;
        private readonly IAppConfigManagementService _appConfigManagement;

        public LocationMappingConfigController(IAppConfigService appConfigService, IAppConfigManagementService appConfigManagement)
        {
            _appConfigService = appConfigService;
            _appConfigManagement = appConfigManagement;
        }

        [HttpGet("Get")]
        [Authorize(Roles = "AppConfig.GetById")]
        public async Task<IActionResult> Get()
        {
            var raw = await _appConfigService.GetConfigValueAsync(StrategyKey);
            var model = ParseOrDefault(raw);
            return Ok(model);
        }

        [HttpPost("Save")]
        [Authorize(Roles = "AppConfig.CreateOrUpdate")]
        public async Task<IActionResult> Save([FromBody] LocationMappingConfigModel model)
        {
            // Bad input is answered with 200 and a Warning BaseResult rather than 400, as are the
            // other failure paths in this action.
            if (model == null || model.Order == null || model.Order.Count == 0)
            {
                return Ok(new BaseResult { Result = Result.Warning, Message = "Thứ tự chiến lược không hợp lệ" });
            }

            // chỉ giữ số hợp lệ trong tập {1,2,3}
            var orderClean = model.Order.Where(o => o >= 1 && o <= 3).Distinct().ToList();
            // Example: Order [3, 0, 3, 5, 1] cleans to [3, 1], keeping first occurrences in place;
            // input such as [0, 4] leaves nothing and ends here.
            if (orderClean.Count == 0)
            {
                return Ok(new BaseResult { Result = Result.Warning, Message = "Không có option hợp lệ" });
            }

            // An option is enabled only when the dictionary exists, holds its key and the value is
            // true; a null dictionary or a missing key gives false. The string keys become JSON
            // property names that ParseOrDefault reads back with int.TryParse.
            var enabled = new Dictionary<string, bool>
            {
                ["1"] = (model.Enabled?.TryGetValue(1, out var a) ?? false) && a,
                ["2"] = (model.Enabled?.TryGetValue(2, out var b) ?? false) && b,
                ["3"] = (model.Enabled?.TryGetValue(3, out var c) ?? false) && c
            };

            var valueJson = JsonConvert.SerializeObject(new
            {
                order = orderClean,
                enabled
            });

            var currentUser = UserHelper.GetCurrentUser(User);
            // The user check runs after the JSON is built but before anything is written, so a
            // failed check stores nothing.
            if (currentUser.UserId <= 0)
            {
                return Ok(new BaseResult { Result = Result.Warning, Message = "Không xác định được người dùng" });
            }

            var result = await _appConfigManagement.CreateOrUpdate(new CreateAppConfigModel
            {
                Key = StrategyKey,
                Value = valueJson,
                Description = "Chiến lược mapping địa chỉ → LocationId cho app khách",
                UpdatedBy = currentUser.UserId,
                UpdatedByUserName = currentUser.UserName
            });

            // Only Result and Message from the management call are passed on to the client.
            return Ok(new BaseResult { Result = result.Result, Message = result.Message });
        }

        private static LocationMappingConfigModel ParseOrDefault(string? raw)
        {
            // Defaults are order 1, 2, 3 with options 1 and 2 on and 3 off, returned unchanged
            // when the stored value is blank or cannot be parsed.
            var defaults = new LocationMappingConfigModel
            {
                Order = new List<int> { 1, 2, 3 },
                Enabled = new Dictionary<int, bool> { [1] = true, [2] = true, [3] = false }
            };
            if (string.IsNullOrWhiteSpace(raw)) return defaults;
            try
            {
                var obj = JObject.Parse(raw);
                // A missing or empty array keeps the default order; otherwise out-of-range values
                // are dropped but, unlike Save, duplicates are not removed.
                if (obj["order"] is JArray arr && arr.Count > 0)
                    defaults.Order = arr.Select(t => t.Value<int>()).Where(o => o >= 1 && o <= 3).ToList();
                if (obj["enabled"] is JObject en)
                {
                    var dict = new Dictionary<int, bool>();
                    foreach (var prop in en.Properties())
                    {
                        // Non-numeric property names are skipped, and the parsed dictionary
                        // replaces the defaults entirely.
                        if (int.TryParse(prop.Name, out int k)) dict[k] = prop.Value.Value<bool>();
                    }
                    defaults.Enabled = dict;
                }
            }
            catch { /* giữ default */ }
            // đảm bảo cả 3 key tồn tại
            foreach (var k in new[] { 1, 2, 3 })
            {
                // Missing options are appended at the end of the order and missing flags become
                // false; e.g. stored order [2] with enabled {"1":true} yields order [2, 1, 3] and
                // flags 1 on, 2 off, 3 off.
                if (!defaults.Order.Contains(k)) defaults.Order.Add(k);
                if (!defaults.Enabled.ContainsKey(k)) defaults.Enabled[k] = false;
            }
            return defaults;
        }
    }

    public class LocationMappingConfigModel
    {
        public List<int> Order { get; set; } = new();
        public Dictionary<int, bool> Enabled { get; set; } = new();
    }
}
