/*
 * Manages the driver salary scale table, where each row maps a score range from MinScore to
 * MaxScore to a level with probation and official salaries. Search queries the repository directly
 * with keyword and active filters and pages by SmartTable rules. GetById also reads the
 * repository, while create, update, delete and listing go through IDriverSalaryScaleService.
 * Create and update share one service call reached from two routes.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Controllers.Hr
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class DriverSalaryScaleController : ControllerBase
    {
        private readonly IDriverSalaryScaleService _service;
        private readonly IRepository<DriverSalaryScale> _repo;

        public DriverSalaryScaleController(IDriverSalaryScaleService service, IRepository<DriverSalaryScale> repo)
        {
            _service = service;
            _repo = repo;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "DriverSalaryScale.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var query = _repo.Query().AsQueryable();

            if (param.Search?.PredicateObject != null)
            {
                // PredicateObject is used as a JObject directly; keys are matched exactly, and
                // absent or empty values add no filter.
                JObject filter = param.Search.PredicateObject;
                if (filter.ContainsKey("globalSearch"))
                {
                    // Keyword and LevelName are both lowercased, so "level a" matches "Level A".
                    var keyword = filter["globalSearch"]?.ToString()?.ToLower();
                    if (!string.IsNullOrEmpty(keyword))
                        query = query.Where(s => s.LevelName.ToLower().Contains(keyword));
                }
                if (filter.ContainsKey("IsActive"))
                {
                    var isActiveStr = filter["IsActive"]?.ToString();
                    // bool.TryParse accepts "true" or "false" in any letter case; any other value,
                    // such as "1", leaves the IsActive filter off.
                    if (bool.TryParse(isActiveStr, out var isActive))
                        query = query.Where(s => s.IsActive == isActive);
                }
            }

            // Total is counted after filtering and before paging; page size defaults to 25 when
            // missing or not positive, so 60 rows give 3 pages.
            var total = await query.CountAsync();
            var pageSize = param.Pagination?.PageSize > 0 ? param.Pagination.PageSize : 25;
            var start = param.Pagination?.Start ?? 0;
            var numberOfPages = (int)Math.Ceiling((double)total / pageSize);

            // Rows are ordered by MinScore ascending, so bands appear from the lowest score up;
            // Start is a row offset, not a page number.
            var items = await query
                .OrderBy(s => s.MinScore)
                .Skip(start)
                .Take(pageSize)
                .ToListAsync();

            // From and To are 1-based row positions: start 25, size 25 and total 60 give 26 to 50;
            // with no rows, From is 1 and To is 0.
            return Ok(new SmartTableResult<dynamic>
            {
                Items = items.Select(s => new
                {
                    s.Id,
                    s.LevelName,
                    s.MinScore,
                    s.MaxScore,
                    s.Level,
                    s.ProbationSalary,
                    s.OfficialSalary,
                    s.IsActive,
                    s.CreatedTime
                }),
                TotalRecord = total,
                NumberOfPages = numberOfPages,
                From = start + 1,
                To = Math.Min(start + pageSize, total),
                LastPage = numberOfPages
            });
        }

        /// <summary>
        /// Only the DriverSalaryScale.Create role is demanded, for new and existing rows alike;
        /// whether the model is inserted or updated is left to CreateOrUpdateAsync. The POST to the
        /// bare route below does the same.
        /// </summary>
        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "DriverSalaryScale.Create")]
        public async Task<IActionResult> CreateOrUpdateSmartTable([FromBody] DriverSalaryScaleModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _service.CreateOrUpdateAsync(model, currentUser);
            return Ok(result);
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "DriverSalaryScale.Search")]
        public async Task<IActionResult> GetByIdQuery([FromQuery] Guid id)
        {
            // Reads the entity straight from the repository and projects its editable fields,
            // leaving out CreatedTime; an unknown id gives a 404 with no body.
            var item = await _repo.GetByIdAsync(id);
            if (item == null) return NotFound();
            return Ok(new
            {
                item.Id,
                item.LevelName,
                item.MinScore,
                item.MaxScore,
                item.Level,
                item.ProbationSalary,
                item.OfficialSalary,
                item.IsActive
            });
        }

        [HttpPost("Delete")]
        [Authorize(Roles = "DriverSalaryScale.Delete")]
        public async Task<IActionResult> DeleteByQuery([FromQuery] Guid id)
        {
            // The id comes from the query string over POST; the DELETE {id} route below calls the
            // same service method.
            var result = await _service.DeleteAsync(id);
            return Ok(result);
        }

        [HttpGet("GetAllActive")]
        [Authorize(Roles = "DriverSalaryScale.Search")]
        public async Task<IActionResult> GetAllActive()
        {
            // IsActive is filtered in memory, after GetAllAsync has returned its full result.
            var items = await _service.GetAllAsync();
            return Ok(items.Where(s => s.IsActive));
        }

        [HttpGet]
        [Authorize(Roles = "DriverSalaryScale.Search")]
        public async Task<IActionResult> GetAll()
        {
            var items = await _service.GetAllAsync();
            return Ok(items);
        }

        [HttpPost]
        [Authorize(Roles = "DriverSalaryScale.Create")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] DriverSalaryScaleModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _service.CreateOrUpdateAsync(model, currentUser);
            return Ok(result);
        }

        [HttpDelete("{id}")]
        [Authorize(Roles = "DriverSalaryScale.Delete")]
        public async Task<IActionResult> Delete(Guid id)
        {
            var result = await _service.DeleteAsync(id);
            return Ok(result);
        }
    }
}
