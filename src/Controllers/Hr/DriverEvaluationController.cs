/*
 * Exposes search, CRUD and completion endpoints for driver evaluations. Search builds its own
 * query over the DriverEvaluation repository: it applies optional filters from the SmartTable
 * predicate, pages the result, then runs a second lookup for evaluator display names. The other
 * actions delegate to IDriverEvaluationService and pass the current user where a write needs it.
 * Several operations are reachable through two routes that call the same service method.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Controllers.Hr
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class DriverEvaluationController : ControllerBase
    {
        private readonly IDriverEvaluationService _service;
        private readonly IRepository<DriverEvaluation> _repo;

        public DriverEvaluationController(IDriverEvaluationService service, IRepository<DriverEvaluation> repo)
        {
            _service = service;
            _repo = repo;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "DriverEvaluation.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param, [FromServices] IUserRepository<Lada.Framework.Data.Domains.Identity.User> userRepo)
        {
            // User is eagerly loaded because the keyword filter and the projected UserName and
            // FullName read it.
            var query = _repo.Query().Include(e => e.User).AsQueryable();

            // Filters apply only when the predicate is a JObject; keys are matched exactly, and a
            // missing, empty or unparsable value adds no filter for that key.
            if (param.Search?.PredicateObject is Newtonsoft.Json.Linq.JObject filter)
            {
                if (filter.ContainsKey("globalSearch"))
                {
                    // The keyword is lowercased here and compared with lowercased UserName and
                    // FullName, giving a case-insensitive contains; FullName is null-checked
                    // before use.
                    var kw = filter["globalSearch"]?.ToString()?.ToLower();
                    if (!string.IsNullOrEmpty(kw))
                        query = query.Where(e => e.User.UserName.ToLower().Contains(kw) || (e.User.FullName != null && e.User.FullName.ToLower().Contains(kw)));
                }
                if (filter.ContainsKey("EvaluationType"))
                {
                    var typeStr = filter["EvaluationType"]?.ToString();
                    // Type and status arrive as numbers and are compared with the enum cast to
                    // int, so "2" matches EvaluationType value 2.
                    if (int.TryParse(typeStr, out var t)) query = query.Where(e => (int)e.EvaluationType == t);
                }
                if (filter.ContainsKey("Status"))
                {
                    var statusStr = filter["Status"]?.ToString();
                    if (int.TryParse(statusStr, out var s)) query = query.Where(e => (int)e.Status == s);
                }
            }

            // Count runs on the filtered query before Skip/Take, so TotalRecord is the full match
            // count, not the page length.
            var total = await query.CountAsync();
            // A missing pagination block or a PageSize of zero or less falls back to 25; with 53
            // matches that gives 3 pages.
            var pageSize = param.Pagination?.PageSize > 0 ? param.Pagination.PageSize : 25;
            var start = param.Pagination?.Start ?? 0;
            var numberOfPages = (int)Math.Ceiling((double)total / pageSize);

            // Newest first by CreatedTime; Start is a row offset, so start 50 with size 25 returns
            // rows 51 to 53 of 53.
            var items = await query.OrderByDescending(e => e.CreatedTime).Skip(start).Take(pageSize).ToListAsync();

            // Evaluator names are fetched in one query for only the distinct evaluators on this
            // page, keyed by user id, preferring FullName over UserName.
            var userIds = items.Select(e => e.EvaluatedBy).Distinct().ToList();
            var evaluators = await userRepo.Query()
                .Where(u => userIds.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, u => u.FullName ?? u.UserName);

            // An evaluator not found maps to "N/A", and CreatedTime is shown in server local time
            // as dd/MM/yyyy HH:mm, or empty if unset. From and To are 1-based: start 50, size 25
            // and total 53 give 51 to 53, while an empty result gives From 1, To 0 and zero pages.
            return Ok(new SmartTableResult<dynamic>
            {
                Items = items.Select(e => new
                {
                    e.Id,
                    e.User?.UserName,
                    UserFullName = e.User?.FullName ?? e.User?.UserName,
                    e.UserId,
                    e.EvaluatedBy,
                    EvaluatorName = evaluators.ContainsKey(e.EvaluatedBy) ? evaluators[e.EvaluatedBy] : "N/A",
                    EvaluationType = (int)e.EvaluationType,
                    EvaluationTypeText = e.EvaluationType.GetDescription(),
                    Status = (int)e.Status,
                    StatusText = e.Status.GetDescription(),
                    e.TotalScorePercent,
                    e.Note,
                    CreatedTime = e.CreatedTime.HasValue ? e.CreatedTime.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : ""
                }),
                TotalRecord = total,
                NumberOfPages = numberOfPages,
                From = start + 1,
                To = Math.Min(start + pageSize, total),
                LastPage = numberOfPages
            });
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "DriverEvaluation.Create")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] DriverEvaluationModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            BaseResult result;
            // An Id that is present and not Guid.Empty means update; the route only demands the
            // Create role, so the Update role is checked here and Forbid is returned without it.
            if (model.Id.HasValue && model.Id.Value != Guid.Empty)
            {
                if (!User.IsInRole("DriverEvaluation.Update"))
                    return Forbid();
                result = await _service.UpdateAsync(model, currentUser);
            }
            else
            {
                result = await _service.CreateAsync(model, currentUser);
            }
            return Ok(result);
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "DriverEvaluation.Search")]
        public async Task<IActionResult> GetByIdQuery([FromQuery] Guid id)
        {
            // Same lookup as GetById below, but the id comes from the query string.
            var item = await _service.GetByIdAsync(id);
            if (item == null)
                return NotFound("Không tìm thấy bảng đánh giá");
            return Ok(item);
        }

        [HttpPost("Delete")]
        [Authorize(Roles = "DriverEvaluation.Delete")]
        public async Task<IActionResult> DeleteByQuery([FromQuery] Guid id)
        {
            // Takes the id from the query string over POST; the DELETE route below calls the same
            // service method.
            var result = await _service.DeleteAsync(id);
            return Ok(result);
        }

        [HttpGet("{id}")]
        [Authorize(Roles = "DriverEvaluation.Search")]
        public async Task<IActionResult> GetById(Guid id)
        {
            var item = await _service.GetByIdAsync(id);
            if (item == null)
                return NotFound("Không tìm thấy bảng đánh giá");
            return Ok(item);
        }

        [HttpGet("ByUser/{userId}")]
        [Authorize(Roles = "DriverEvaluation.Search")]
        public async Task<IActionResult> GetByUserId(int userId)
        {
            var items = await _service.GetByUserIdAsync(userId);
            return Ok(items);
        }

        [HttpPost]
        [Authorize(Roles = "DriverEvaluation.Create")]
        public async Task<IActionResult> Create([FromBody] DriverEvaluationModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _service.CreateAsync(model, currentUser);
            return Ok(result);
        }

        [HttpPut]
        [Authorize(Roles = "DriverEvaluation.Update")]
        public async Task<IActionResult> Update([FromBody] DriverEvaluationModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _service.UpdateAsync(model, currentUser);
            return Ok(result);
        }

        [HttpPost("Complete/{id}")]
        [Authorize(Roles = "DriverEvaluation.Update")]
        public async Task<IActionResult> Complete(Guid id)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // Completion is handed to the service together with the current user; the controller
            // makes no status check of its own.
            var result = await _service.CompleteEvaluationAsync(id, currentUser);
            return Ok(result);
        }

        [HttpDelete("{id}")]
        [Authorize(Roles = "DriverEvaluation.Delete")]
        public async Task<IActionResult> Delete(Guid id)
        {
            var result = await _service.DeleteAsync(id);
            return Ok(result);
        }
    }
}
