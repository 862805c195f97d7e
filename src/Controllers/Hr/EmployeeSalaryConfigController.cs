/*
 * Serves HTTP endpoints for employee salary configurations, and every action requires a signed-in
 * caller plus, for most, a specific role. The search, detail and delete actions query the
 * repository directly with Entity Framework. Create/update, current-config, period and history
 * lookups are passed to the salary config service. Search narrows the query with optional keys
 * from the smart-table predicate, counts the matching rows, and then returns one page ordered by
 * newest effective date. A record counts as active when its EffectiveTo is empty or later than
 * now, and that rule is written the same way in the filter and in every projected row.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures;
using Lada.Framework.Data.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.DTO;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Controllers.Hr;

/// <summary>
/// The class-level Authorize demands an authenticated user for every action, and the per-action
/// role attributes must also be satisfied in addition to it.
/// </summary>
[Route("api/[controller]")]
[ApiController]
[Authorize]
public class EmployeeSalaryConfigController : ControllerBase
{
    private readonly IEmployeeSalaryConfigService _service;
    /// <summary>
    /// Query() on this repository is where the search, detail and delete queries start.
    /// </summary>
    private readonly IRepository<EmployeeSalaryConfig> _repo;
    private readonly IHrPermissionMappingService _hrPermissionMappingService;

    public EmployeeSalaryConfigController(
        IEmployeeSalaryConfigService service,
        IRepository<EmployeeSalaryConfig> repo,
        IHrPermissionMappingService hrPermissionMappingService)
    {
        _service = service;
        _repo = repo;
        _hrPermissionMappingService = hrPermissionMappingService;
    }



    [HttpPost("Search")]
    [Authorize(Roles = "SalaryConfig.Search")]
    public async Task<IActionResult> Search([FromBody] SmartTableParam param)
    {
        // The filtered Include loads only tiers whose IsDeleted flag is false, so deleted tiers
        // never reach the projections.
        var query = _repo.Query()
            .Include(c => c.User)
            .Include(c => c.CommissionTiers.Where(t => !t.IsDeleted))
            .AsQueryable();

        // Filter theo Keyword (globalSearch hoặc Keyword)
        if (param.Search?.PredicateObject != null)
        {
            JObject predicate = param.Search.PredicateObject;

            // Filter Keyword - tack tìm theo UserName hoặc FullName
            var keywordKey = predicate.ContainsKey("Keyword") ? "Keyword" :
                            predicate.ContainsKey("globalSearch") ? "globalSearch" : null;
            // When both keys are sent, "Keyword" wins over "globalSearch"; an empty value leaves
            // the query unfiltered.
            if (keywordKey != null)
            {
                // The keyword and both user columns are lowercased, so "AN" and "an" match the
                // same users whatever the column casing.
                var keyword = predicate[keywordKey]?.ToString()?.ToLower();
                if (!string.IsNullOrEmpty(keyword))
                {
                    query = query.Where(c =>
                        c.User.UserName.ToLower().Contains(keyword) ||
                        c.User.FullName.ToLower().Contains(keyword));
                }
            }

            // Filter IsActive (EffectiveTo == null hoặc EffectiveTo > hiện tại → đang áp dụng)
            if (predicate.ContainsKey("IsActive"))
            {
                var isActiveStr = predicate["IsActive"]?.ToString();
                // Text that is not a boolean, such as "yes", fails TryParse and skips the filter.
                // The two branches are exact complements, so a record whose EffectiveTo equals now
                // is treated as inactive.
                if (bool.TryParse(isActiveStr, out var isActive))
                {
                    if (isActive)
                        query = query.Where(c => c.EffectiveTo == null || c.EffectiveTo > DateTime.Now);
                    else
                        query = query.Where(c => c.EffectiveTo != null && c.EffectiveTo <= DateTime.Now);
                }
            }

            // Filter AgencyId (loc qua User)
            if (predicate.ContainsKey("AgencyId"))
            {
                var agencyIdStr = predicate["AgencyId"]?.ToString();
                // A zero, negative or non-numeric AgencyId means no agency filter.
                if (int.TryParse(agencyIdStr, out var agencyId) && agencyId > 0)
                {
                    query = query.Where(c => c.User.AgencyId == agencyId);
                }
            }

            // Filter SalaryMode
            if (predicate.ContainsKey("SalaryMode"))
            {
                var modeStr = predicate["SalaryMode"]?.ToString();
                // Negative or non-numeric modes skip the filter, and any other integer is cast
                // straight to the enum.
                if (int.TryParse(modeStr, out var mode) && mode >= 0)
                {
                    var salaryMode = (SalaryMode)mode;
                    query = query.Where(c => c.SalaryMode == salaryMode);
                }
            }
        }

        // The count runs after every filter but before paging, so TotalRecord describes the whole
        // filtered set and not just the returned page.
        var total = await query.CountAsync();
        // A missing or non-positive page size falls back to 25. For example, with 60 rows the
        // result has 3 pages, and start 50 yields From 51 and To 60.
        var pageSize = param.Pagination?.PageSize > 0 ? param.Pagination.PageSize : 25;
        var start = param.Pagination?.Start ?? 0;
        var numberOfPages = (int)Math.Ceiling((double)total / pageSize);

        // Sorting must come before Skip/Take so that pages are sliced from a defined order, newest
        // EffectiveFrom first.
        var data = await query
            .OrderByDescending(c => c.EffectiveFrom)
            .Skip(start)
            .Take(pageSize)
            .ToListAsync();

        // When nothing matches, From is start + 1 while To is 0, so clients should rely on
        // TotalRecord rather than the range.
        var result = new SmartTableResult<object>
        {
            Items = data.Select(c => new
            {
                c.Id,
                UserName = c.User?.UserName,
                FullName = c.User?.FullName,
                c.UserId,
                c.SalaryMode,
                SalaryModeName = c.SalaryMode.GetDescription(),
                c.BaseSalary,
                c.EffectiveFrom,
                c.EffectiveTo,
                IsActive = c.EffectiveTo == null || c.EffectiveTo > DateTime.Now,
                c.HasSocialInsurance,
                c.SocialInsuranceAmount,
                c.DependentCount,
                CommissionType = (int)c.CommissionType,
                CommissionTypeName = c.CommissionType.GetDescription(),
                c.CommissionRate,
                c.TeamCommissionRate,
                c.CreatedTime
            }),
            TotalRecord = total,
            NumberOfPages = numberOfPages,
            From = start + 1,
            To = Math.Min(start + pageSize, total),
            LastPage = numberOfPages
        };

        return Ok(result);
    }

    [HttpPost("CreateOrUpdate")]
    [Authorize(Roles = "SalaryConfig.Create")]
    public async Task<IActionResult> CreateOrUpdateSmartTable([FromBody] EmployeeSalaryConfigModel model)
    {
        // The caller is read from the request's claims principal and handed to the service
        // together with the model, exactly as the parameterless POST route does.
        var currentUser = User.GetCurrentUser();
        var result = await _service.CreateOrUpdateAsync(model, currentUser);
        return Ok(result);
    }

    /// <summary>
    /// Lấy detail theo id — include CommissionTiers.
    /// </summary>
    [HttpGet("GetById")]
    [Authorize(Roles = "SalaryConfig.Search")]
    public async Task<IActionResult> GetByIdQuery([FromQuery] Guid id)
    {
        // The detail view includes the user and the live tiers, and the projection below filters
        // tiers again and sorts them by SortOrder.
        var item = await _repo.Query()
            .Include(c => c.User)
            .Include(c => c.CommissionTiers.Where(t => !t.IsDeleted))
            .FirstOrDefaultAsync(c => c.Id == id);

        // An unknown id returns a bare 404 with no message body.
        if (item == null)
            return NotFound();

        // The detail shape also carries fields that search omits, such as shift hours, KIP values,
        // allowances, driver evaluation and the tier list.
        return Ok(new
        {
            item.Id,
            UserName = item.User?.UserName,
            FullName = item.User?.FullName,
            item.UserId,
            item.SalaryMode,
            SalaryModeName = item.SalaryMode.GetDescription(),
            item.BaseSalary,
            item.HasSocialInsurance,
            item.SocialInsuranceAmount,
            item.DependentCount,
            item.EffectiveFrom,
            item.EffectiveTo,
            IsActive = item.EffectiveTo == null || item.EffectiveTo > DateTime.Now,
            item.StandardShiftHours,
            item.KipFactor,
            item.KipPrice,
            item.Note,
            item.DriverEvaluationId,
            item.DefaultScorePercent,
            CommissionType = (int)item.CommissionType,
            item.CommissionRate,
            item.TeamCommissionRate,
            item.LunchAllowance,
            item.PhoneAllowance,
            item.TransportAllowance,
            CommissionTiers = item.CommissionTiers?
                .Where(t => !t.IsDeleted)
                .OrderBy(t => t.SortOrder)
                .Select(t => new
                {
                    t.Id,
                    t.MinRevenue,
                    t.MaxRevenue,
                    t.CommissionRate,
                    t.SortOrder
                })
                .ToList()
        });
    }

    /// <summary>
    /// Cấu hình lương của chính user đang đăng nhập.
    /// KHÔNG cần quyền Search — user tự xem lương của bản thân.
    /// </summary>
    [HttpGet("MySalaryConfig")]
    [Authorize]
    public async Task<IActionResult> MySalaryConfig()
    {
        // Only the caller's own UserId is used, which is why no role is required. When no
        // configuration exists, an empty object with status 200 comes back instead of a 404.
        var currentUser = User.GetCurrentUser();
        var result = await _service.GetCurrentConfigAsync(currentUser.UserId);
        if (result == null)
            return Ok(new { });
        return Ok(result);
    }

    /// <summary>
    /// Lấy cấu hình lương hiện tại của user.
    /// </summary>
    [HttpGet("Current/{userId}")]
    [Authorize(Roles = "SalaryConfig.Search")]
    public async Task<IActionResult> GetCurrentConfig(int userId)
    {
        // Unlike MySalaryConfig, a missing configuration here returns 404 with a message.
        var result = await _service.GetCurrentConfigAsync(userId);
        if (result == null)
            return NotFound("Chưa có cấu hình lương");

        return Ok(result);
    }

    /// <summary>
    /// Lấy config lịch sử phủ yyyy-MM.
    /// </summary>
    [HttpGet("GetConfigsForPeriod")]
    [Authorize(Roles = "SalaryConfig.Search")]
    public async Task<IActionResult> GetConfigsForPeriod([FromQuery] int userId, [FromQuery] int month, [FromQuery] int year)
    {
        // Month and year go to the service exactly as received from the query string.
        var result = await _service.GetConfigsForPeriodAsync(userId, month, year);
        return Ok(result);
    }

    /// <summary>
    /// LItch sử các bản ghi cấu hình lương của user.
    /// </summary>
    [HttpGet("History/{userId}")]
    [Authorize(Roles = "SalaryConfig.Search")]
    public async Task<IActionResult> GetConfigHistory(int userId)
    {
        // The service's history result is returned as is, with no paging in this action.
        var result = await _service.GetConfigHistoryAsync(userId);
        return Ok(result);
    }

    /// <summary>
    /// Tạo mới cấu hình lương (hoặc update).
    /// </summary>
    [HttpPost]
    [Authorize(Roles = "SalaryConfig.Create")]
    public async Task<IActionResult> CreateOrUpdate([FromBody] EmployeeSalaryConfigModel model)
    {
        // This is the same service call as the CreateOrUpdate route, exposed on a POST to the
        // controller's base route.
        var currentUser = User.GetCurrentUser();
        var result = await _service.CreateOrUpdateAsync(model, currentUser);
        return Ok(result);
    }

    /// <summary>
    /// Xóa cấu hình lương.
    /// </summary>
    [HttpDelete("Delete")]
    [Authorize(Roles = "SalaryConfig.Delete")]
    public async Task<IActionResult> Delete([FromQuery] Guid id)
    {
        // The record is loaded without includes because it is only needed for the repository
        // delete.
        var config = await _repo.Query()
            .FirstOrDefaultAsync(c => c.Id == id);

        // The 404 carries a BaseResult marked Fail, so clients get the same shape as the success
        // response.
        if (config == null)
            return NotFound(new BaseResult
            {
                Result = Result.Fail,
                Message = "Không tìm thấy cấu hình lương"
            });

        await _repo.DeleteAsync(config);

        return Ok(new BaseResult
        {
            Result = Result.Success,
            Message = "Xóa cấu hình lương thành công"
        });
    }
}
