/*
 * Manages payroll adjustments, each a penalty or non-penalty amount for one user in a given month
 * and year. Search and GetById query the repository directly with EF Core: they load the related
 * User and project the result into anonymous objects. Create, update, delete and the period
 * lookups go through IPayrollAdjustmentService. Two route styles reach the same service calls:
 * named action routes (CreateOrUpdate, GetById, POST Delete) and verb routes on the base path
 * (POST, PUT, DELETE /{id}). Each action is guarded by its own PayrollAdjustment role.
 */
using System.Linq.Expressions;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Controllers.Hr
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class PayrollAdjustmentController : ControllerBase
    {
        private readonly IPayrollAdjustmentService _service;
        /// <summary>
        /// This repository is used only for the read queries in Search and GetById.
        /// </summary>
        private readonly IRepository<PayrollAdjustment> _repo;

        public PayrollAdjustmentController(
            IPayrollAdjustmentService service,
            IRepository<PayrollAdjustment> repo)
        {
            _service = service;
            _repo = repo;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "PayrollAdjustment.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            // User is included so that the username filter and the projected UserName can reach
            // the navigation property.
            var query = _repo.Query().Include(a => a.User).AsQueryable();

            // Every filter key is optional. A value that fails to parse is skipped silently, so
            // the query runs unfiltered on that field instead of returning an error.
            if (param.Search?.PredicateObject != null)
            {
                JObject filter = param.Search.PredicateObject;

                if (filter.ContainsKey("globalSearch"))
                {
                    // Both sides are lowercased to give a case-insensitive substring match. For
                    // example, a keyword of "Late" becomes "late" and matches the reason "late
                    // arrival".
                    string kw = ((object?)filter["globalSearch"])?.ToString()?.ToLower();
                    if (!string.IsNullOrEmpty(kw))
                    {
                        query = query.Where(a =>
                            a.User.UserName.ToLower().Contains(kw) ||
                            a.Reason.ToLower().Contains(kw));
                    }
                }

                if (filter.ContainsKey("IsPenalty"))
                {
                    string s = ((object?)filter["IsPenalty"])?.ToString();
                    // JSON true turns into the text "True", which bool.TryParse accepts because it
                    // ignores case.
                    if (bool.TryParse(s, out bool p))
                        query = query.Where(a => a.IsPenalty == p);
                }

                if (filter.ContainsKey("Month"))
                {
                    string s = ((object?)filter["Month"])?.ToString();
                    // Month is not range-checked, so a value such as 13 simply matches no rows.
                    if (int.TryParse(s, out int m))
                        query = query.Where(a => a.AppliesToMonth == m);
                }

                if (filter.ContainsKey("Year"))
                {
                    string s = ((object?)filter["Year"])?.ToString();
                    if (int.TryParse(s, out int y))
                        query = query.Where(a => a.AppliesToYear == y);
                }
            }

            // The count runs after filtering and before paging, so the total covers every matching
            // row, not just the current page.
            int total = await query.CountAsync();
            // The page size falls back to 25 when it is missing, zero or negative. For example,
            // with 60 rows and a page size of 25, numberOfPages is ceil(2.4), which is 3.
            int pageSize = param.Pagination?.PageSize > 0 ? param.Pagination.PageSize : 25;
            // start is a zero-based row offset, not a page number.
            int start = param.Pagination?.Start ?? 0;
            int numberOfPages = (int)Math.Ceiling((double)total / pageSize);

            // The rows are ordered newest first before Skip and Take, so the paging runs over a
            // defined order.
            List<PayrollAdjustment> items = await query
                .OrderByDescending(a => a.CreatedTime)
                .Skip(start)
                .Take(pageSize)
                .ToListAsync();

            // From is one-based and To is clamped to the total. With start 50, page size 25 and 60
            // rows, this gives From 51 and To 60. With no rows, it gives From 1, To 0 and zero
            // pages.
            return Ok(new SmartTableResult<object>
            {
                Items = items.Select(a => new
                {
                    a.Id,
                    UserName = a.User?.UserName,
                    a.UserId,
                    a.IsPenalty,
                    a.Amount,
                    a.AppliesToMonth,
                    a.AppliesToYear,
                    a.Reason,
                    a.CreatedTime
                }),
                TotalRecord = total,
                NumberOfPages = numberOfPages,
                From = start + 1,
                To = Math.Min(start + pageSize, total),
                LastPage = numberOfPages
            });
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "PayrollAdjustment.Create")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] PayrollAdjustmentModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);

            // A non-empty Id means an update, and the Create role alone is not enough for that.
            // The caller must also hold the Update role, or the action returns 403.
            if (model.Id.HasValue && model.Id.Value != Guid.Empty && !User.IsInRole("PayrollAdjustment.Update"))
                return Forbid();

            // Both a null Id and Guid.Empty are treated as a new record.
            BaseResult result = model.Id.HasValue && model.Id.Value != Guid.Empty
                ? await _service.UpdateAsync(model, currentUser)
                : await _service.CreateAsync(model, currentUser);

            return Ok(result);
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "PayrollAdjustment.Search")]
        public async Task<IActionResult> GetByIdQuery([FromQuery] Guid id)
        {
            // A missing record returns 404 rather than a BaseResult, unlike the service-backed
            // actions.
            var entity = await _repo.Query().Include(a => a.User)
                .FirstOrDefaultAsync(a => a.Id == id);
            if (entity == null) return NotFound();
            return Ok(new
            {
                entity.Id,
                UserName = entity.User?.UserName,
                entity.UserId,
                entity.IsPenalty,
                entity.Amount,
                entity.AppliesToMonth,
                entity.AppliesToYear,
                entity.Reason
            });
        }

        [HttpPost("Delete")]
        [Authorize(Roles = "PayrollAdjustment.Delete")]
        public async Task<IActionResult> DeleteByQuery([FromQuery] Guid id)
        {
            // This POST route takes the id from the query string and performs the same delete as
            // DELETE /{id}.
            BaseResult result = await _service.DeleteAsync(id);
            return Ok(result);
        }


        [HttpGet("ByPeriod")]
        [Authorize(Roles = "PayrollAdjustment.Search")]
        public async Task<IActionResult> GetByPeriod(int month, int year)
        {
            // month and year are simple types, so under ApiController they bind from the query
            // string.
            var items = await _service.GetByPeriodAsync(month, year);
            return Ok(items);
        }

        [HttpGet("ByUser")]
        [Authorize(Roles = "PayrollAdjustment.Search")]
        public async Task<IActionResult> GetByUserAndPeriod(int userId, int month, int year)
        {
            // The user id here is an int, while the adjustment ids are Guids.
            var items = await _service.GetByUserAndPeriodAsync(userId, month, year);
            return Ok(items);
        }

        [HttpPost]
        [Authorize(Roles = "PayrollAdjustment.Create")]
        public async Task<IActionResult> Create([FromBody] PayrollAdjustmentModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // Unlike CreateOrUpdate, this action never looks at the Id in the body and always
            // calls CreateAsync.
            BaseResult result = await _service.CreateAsync(model, currentUser);
            return Ok(result);
        }

        [HttpPut]
        [Authorize(Roles = "PayrollAdjustment.Update")]
        public async Task<IActionResult> Update([FromBody] PayrollAdjustmentModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // The Update role alone is enough here, with no Create role required as on
            // CreateOrUpdate.
            BaseResult result = await _service.UpdateAsync(model, currentUser);
            return Ok(result);
        }

        [HttpDelete("{id}")]
        [Authorize(Roles = "PayrollAdjustment.Delete")]
        public async Task<IActionResult> Delete(Guid id)
        {
            // The id is bound from the route segment.
            BaseResult result = await _service.DeleteAsync(id);
            return Ok(result);
        }
    }
}
