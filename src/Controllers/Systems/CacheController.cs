/*
 * Lets Founder users inspect and purge the backend cache through ICacheService: view statistics
 * and keys, read one value in full, and remove a key, a key prefix or everything. Keys are grouped
 * by the text before their first colon, and keys with no colon or a leading colon fall into
 * "(other)". Values are fetched untyped and turned into JSON for display, falling back to ToString
 * when serialization throws. ClearAll also invalidates the framework's configuration cache through
 * IAppConfigService.
 */
using Soldevel.BackEnd.Infrastructures.Caching;
using Lada.Framework.Infrastructures.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Systems
{
    /// <summary>
    /// Controller Quản lý Cache (xem + xóa toàn bộ nội dung cache hệ thống trực tiếp trên UI Hệ thống).
    /// Chỉ Founder mới truy cập được.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Roles = "Founder")]
    public class CacheController : ControllerBase
    {
        /// <summary>
        /// This is the source of keys and raw values and the target of every removal.
        /// </summary>
        private readonly ICacheService _cacheService;
        /// <summary>
        /// It is read only to report the configured provider in GetStats.
        /// </summary>
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Only ClearAll uses it, to drop the framework-side configuration cache alongside the
        /// backend cache.
        /// </summary>
        private readonly IAppConfigService _frameworkAppConfigService;

        /// <summary>
        /// Constructor
        /// </summary>
        public CacheController(
            ICacheService cacheService,
            IConfiguration configuration,
            IAppConfigService frameworkAppConfigService)
        {
            _cacheService = cacheService;
            _configuration = configuration;
            _frameworkAppConfigService = frameworkAppConfigService;
        }

        /// <summary>
        /// Lấy thống kê cache: nhà cung cấp (Redis/Memory), tổng số key và số key theo từng prefix (nhóm tính năng).
        /// </summary>
        [HttpGet("GetStats")]
        public IActionResult GetStats()
        {
            var keys = _cacheService.GetAllKeys();
            // A missing CacheSettings section falls back to a default instance, so reading
            // Provider below never dereferences null.
            var settings = _configuration.GetSection("CacheSettings").Get<CacheSettings>() ?? new CacheSettings();

            var perFeature = keys
                .GroupBy(k =>
                {
                    // "User:42" groups under "User", while "plain" (idx -1) and ":x" (idx 0) both
                    // go to "(other)". Groups are then sorted largest first.
                    var idx = k.IndexOf(':');
                    return idx > 0 ? k.Substring(0, idx) : "(other)";
                })
                .Select(g => new
                {
                    prefix = g.Key,
                    count = g.Count()
                })
                .OrderByDescending(g => g.count)
                .ToList();

            return Ok(new
            {
                provider = settings.Provider, // "Redis" | "Memory"
                totalKeys = keys.Count,
                perFeature = perFeature
            });
        }

        /// <summary>
        /// Lấy danh sách key cache (có thể lọc theo prefix) kèm tên kiểu và bản rút gọn giá trị (~500 ký tự).
        /// </summary>
        [HttpGet("GetEntries")]
        public IActionResult GetEntries([FromQuery] string? prefix = null)
        {
            var keys = _cacheService.GetAllKeys();

            // The filter matches the start of the whole key, ignoring case. So "user" matches both
            // "User:42" and "UserRole:1"; it is not limited to the grouping prefix.
            var filtered = string.IsNullOrWhiteSpace(prefix)
                ? keys.ToList()
                : keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();

            var items = filtered
                .OrderBy(k => k)
                .Select(k =>
                {
                    // There is one cache read per listed key, so the cost of this call grows with
                    // the number of keys matched.
                    var rawValue = _cacheService.GetRawValue(k);
                    string? preview = null;
                    string? typeName = null;

                    // A key whose value comes back null is still listed, with null value and
                    // typeName.
                    if (rawValue != null)
                    {
                        typeName = rawValue.GetType().Name;
                        try
                        {
                            // MaxDepth 3 keeps previews shallow. A deeper object makes Serialize
                            // throw, which lands in the catch and shows ToString instead.
                            var json = System.Text.Json.JsonSerializer.Serialize(rawValue, new System.Text.Json.JsonSerializerOptions
                            {
                                WriteIndented = false,
                                MaxDepth = 3,
                                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                            });
                            // A 1,200-character JSON string becomes its first 500 characters plus
                            // "...", 503 in all.
                            preview = json.Length > 500 ? json.Substring(0, 500) + "..." : json;
                        }
                        catch
                        {
                            preview = rawValue.ToString();
                        }
                    }

                    // The prefix is computed the same way as in GetStats, so each entry lines up
                    // with a statistics group.
                    return new
                    {
                        key = k,
                        prefix = k.IndexOf(':') > 0 ? k.Substring(0, k.IndexOf(':')) : "(other)",
                        value = preview,
                        typeName = typeName
                    };
                })
                .ToList();

            return Ok(new
            {
                items = items,
                totalItems = items.Count
            });
        }

        /// <summary>
        /// Lấy đầy đủ nội dung (JSON đầy đủ) của một cache key.
        /// </summary>
        [HttpGet("GetValueByKey")]
        public IActionResult GetValueByKey([FromQuery] string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return BadRequest(new { message = "Key không được để trống." });
            }

            var rawValue = _cacheService.GetRawValue(key);

            if (rawValue == null)
            {
                return NotFound(new { message = $"Không tìm thấy cache key: {key}" });
            }

            // Serialize full JSON
            string jsonValue;
            try
            {
                // If it's already a JSON string, parse it and re-serialize with indent
                if (rawValue is string strValue && (strValue.StartsWith("{") || strValue.StartsWith("[")))
                {
                    var parsed = System.Text.Json.JsonDocument.Parse(strValue);
                    var element = parsed.RootElement;
                    jsonValue = System.Text.Json.JsonSerializer.Serialize(element, new System.Text.Json.JsonSerializerOptions
                    {
                        WriteIndented = true,
                        MaxDepth = 10,
                        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                    });
                }
                else
                {
                    // Non-string values are allowed depth 5, deeper than the previews. Going past
                    // it also falls back to ToString.
                    jsonValue = System.Text.Json.JsonSerializer.Serialize(rawValue, new System.Text.Json.JsonSerializerOptions
                    {
                        WriteIndented = true,
                        MaxDepth = 5,
                        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                    });
                }
            }
            catch
            {
                jsonValue = rawValue.ToString() ?? "";
            }

            return Ok(new
            {
                key = key,
                typeName = rawValue.GetType().Name,
                value = jsonValue
            });
        }

        /// <summary>
        /// Xóa một cache key cụ thể.
        /// </summary>
        [HttpDelete("RemoveByKey")]
        public IActionResult RemoveByKey([FromQuery] string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return BadRequest(new { message = "Key không được để trống." });
            }

            // The response is 200 whether or not the key existed; nothing here checks.
            _cacheService.Remove(key);
            return Ok(new { message = $"Đã xóa cache key: {key}" });
        }

        /// <summary>
        /// Xóa toàn bộ cache của một nhóm tính năng (theo prefix).
        /// </summary>
        [HttpDelete("RemoveByPrefix")]
        public IActionResult RemoveByPrefix([FromQuery] string prefix)
        {
            if (string.IsNullOrWhiteSpace(prefix))
            {
                return BadRequest(new { message = "Prefix không được để trống." });
            }

            // Because of the blank check above, an empty or whitespace prefix never reaches the
            // service.
            _cacheService.RemoveByPrefix(prefix);
            return Ok(new { message = $"Đã xóa tất cả cache có prefix: {prefix}" });
        }

        /// <summary>
        /// Xóa toàn bộ nội dung cache của Backend và Framework.
        /// </summary>
        [HttpDelete("ClearAll")]
        public IActionResult ClearAll()
        {
            // The backend cache is cleared first, then the framework configuration cache. If Clear
            // throws, InvalidateAll is not reached.
            _cacheService.Clear();
            _frameworkAppConfigService.InvalidateAll();
            return Ok(new { message = "Đã xóa toàn bộ cache (gồm cả nhóm khoá cấu hình của Framework)." });
        }
    }
}
