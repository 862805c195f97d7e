/*
 * Exposes the back-office HTTP API for internal news: searching, reading, saving, publishing,
 * unpublishing and archiving posts, previewing audiences, and reading statistics. Every action
 * builds an actor from the signed-in user's claims through Actor and passes it to the admin
 * service or the stats service, which do the real work. Results come back as InternalNewsResult or
 * as a stats outcome wrapping one. ToAction turns them into HTTP codes: not found gives 404,
 * forbidden gives 403, success gives 200 and anything else gives 400. The controller holds no
 * state beyond the two injected services.
 */
using System.Security.Claims;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Models.InternalNews;
using Soldevel.BackEnd.Infrastructures.Services.InternalNews;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
namespace Soldevel.BackEnd.Controllers.InternalNews
{
    [Route("api/InternalNewsAdmin")]
    [ApiController]
    [Authorize]
    public class InternalNewsAdminController : ControllerBase
    {
        /// <summary>
        /// ASP.NET Core reads a comma-separated Roles value as "any of these", so a user holding
        /// either role passes. The class-level [Authorize] still requires an authenticated user.
        /// </summary>
        private const string Roles = "InternalNews.Manage,InternalNews.PublishAll";
        private readonly IInternalNewsAdminService _service;
        private readonly IInternalNewsStatsService _stats;

        public InternalNewsAdminController(IInternalNewsAdminService service, IInternalNewsStatsService stats)
        {
            _service = service;
            _stats = stats;
        }

        [HttpPost("search")]
        [Authorize(Roles = Roles)]
        public async Task<ActionResult<SmartTableResult<InternalNewsAdminListItem>>> Search([FromBody] SmartTableParam param)
        {
            var result = await _service.SearchAsync(param, Actor());
            return Ok(result);
        }

        [HttpGet("{id:int}")]
        [Authorize(Roles = Roles)]
        public async Task<ActionResult<InternalNewsAdminDetailItem>> Get(int id)
        {
            var dto = await _service.GetAsync(id, Actor());
            // A null from the service, whether from a missing post or one the actor may not see,
            // becomes 404 with a not-found result body instead of an empty 200.
            return dto == null ? NotFound(InternalNewsResult.NotFound("Không tìm thấy bài.")) : Ok(dto);
        }

        [HttpPost]
        [Authorize(Roles = Roles)]
        public async Task<ActionResult<InternalNewsResult>> CreateOrUpdate([FromBody] InternalNewsPostModel model)
        {
            var result = await _service.CreateOrUpdateAsync(model, Actor());
            return ToAction(result);
        }

        [HttpPost("{id:int}/blocks")]
        [Authorize(Roles = Roles)]
        public async Task<ActionResult<InternalNewsResult>> SaveBlocks(int id, [FromBody] InternalNewsBlocksModel model)
        {
            // A missing body passes null blocks to the service rather than failing here, so the
            // service decides what an absent block list means.
            var result = await _service.SaveBlocksAsync(id, model?.Blocks, Actor());
            return ToAction(result);
        }

        [HttpPost("{id:int}/publish")]
        [Authorize(Roles = Roles)]
        public async Task<ActionResult<InternalNewsResult>> Publish(int id, [FromBody] InternalNewsPublishModel model)
        {
            var result = await _service.PublishAsync(id, model, Actor());
            return ToAction(result);
        }

        [HttpPost("{id:int}/unpublish")]
        [Authorize(Roles = Roles)]
        public async Task<ActionResult<InternalNewsResult>> Unpublish(int id)
        {
            var result = await _service.UnpublishAsync(id, Actor());
            return ToAction(result);
        }

        [HttpPost("{id:int}/archive")]
        [Authorize(Roles = Roles)]
        public async Task<ActionResult<InternalNewsResult>> Archive(int id)
        {
            var result = await _service.ArchiveAsync(id, Actor());
            return ToAction(result);
        }

        [HttpPost("audience/preview-count")]
        [Authorize(Roles = Roles)]
        public async Task<ActionResult<InternalNewsRecipientCountResult>> PreviewRecipientCount(
            [FromBody] InternalNewsAudiencePreviewModel model)
        {
            // A null model forwards nulls for both the audiences and the scope. Validating them is
            // left to the service.
            var result = await _service.PreviewRecipientCountAsync(model?.Audiences, model?.AudienceScope, Actor());
            // Forbidden is checked first. This path has no not-found branch, so any other
            // non-success result becomes 400.
            if (result.IsForbidden)
                return StatusCode(StatusCodes.Status403Forbidden, result);
            // The explicit cast gives the conditional a single type that converts to the declared
            // ActionResult return type.
            return result.Result == Lada.Framework.DTO.Result.Success
                ? (ActionResult<InternalNewsRecipientCountResult>)Ok(result)
                : BadRequest(result);
        }

        [HttpGet("audience/options")]
        [Authorize(Roles = Roles)]
        public async Task<ActionResult<InternalNewsAudienceOptionsItem>> AudienceOptions()
        {
            var result = await _service.GetAudienceOptionsAsync(Actor());
            return Ok(result);
        }

        [HttpGet("audience/users")]
        [Authorize(Roles = Roles)]
        public async Task<ActionResult<List<InternalNewsUserOptionItem>>> AudienceUsers([FromQuery] string keyword)
        {
            var result = await _service.SearchAudienceUsersAsync(keyword, Actor());
            return Ok(result);
        }

        [HttpGet("{id:int}/preview")]
        [Authorize(Roles = Roles)]
        public async Task<ActionResult<InternalNewsDetailItem>> Preview(int id)
        {
            var dto = await _service.PreviewAsync(id, Actor());
            return dto == null ? NotFound(InternalNewsResult.NotFound("Không tìm thấy bài.")) : Ok(dto);
        }

        [HttpGet("BlockProfile")]
        [Authorize(Roles = Roles)]
        public ActionResult<BlockProfileItem> BlockProfile()
        {
            // This is the only synchronous action, because the block profile comes straight from
            // the service without awaiting.
            return Ok(_service.GetBlockProfile());
        }

        [HttpGet("{id:int}/stats")]
        [Authorize(Roles = "InternalNews.ViewStats")]
        public async Task<ActionResult<InternalNewsStatsItem>> Stats(int id)
        {
            var outcome = await _stats.GetAsync(id, Actor());
            return FromOutcome(outcome);
        }

        [HttpGet("{id:int}/stats/unread")]
        [Authorize(Roles = "InternalNews.ViewStats")]
        public async Task<ActionResult<SmartTableResult<InternalNewsStatsPersonItem>>> StatsPeople(
            int id,
            [FromQuery] string status,
            [FromQuery] int? agencyId,
            [FromQuery] string keyword,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 20)
        {
            // Query-string values pass through unchanged, with page defaulting to 1 and pageSize
            // to 20 when omitted. Range checks, if any, happen in the stats service.
            var query = new InternalNewsStatsPeopleQuery(status, agencyId, keyword, page, pageSize);
            var outcome = await _stats.PeopleAsync(id, query, Actor());
            return FromOutcome(outcome);
        }

        [HttpGet("{id:int}/stats/export")]
        [Authorize(Roles = "InternalNews.ViewStats")]
        public async Task<IActionResult> StatsExport(int id)
        {
            var outcome = await _stats.ExportAsync(id, Actor());
            // Export cannot use FromOutcome because success returns a file, not JSON. The error is
            // mapped by ToAction, and .Result unwraps the inner ActionResult it always sets.
            if (outcome.Error != null)
                return ToAction(outcome.Error).Result!;
            var file = outcome.Value!;
            // This is the standard MIME type for an .xlsx workbook. FileName makes the browser
            // treat the response as a download.
            return File(file.Content, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", file.FileName);
        }

        /// <summary>Unwraps an outcome: an error result goes through ToAction, otherwise Ok, keeping the Swagger response type.</summary>
        private ActionResult<T> FromOutcome<T>(InternalNewsStatsOutcome<T> outcome) where T : class
            => outcome.Error != null ? ToAction(outcome.Error).Result! : Ok(outcome.Value);

        /// <summary>
        /// The order of checks matters: a result flagged both not-found and forbidden yields 404.
        /// Failure flags override the Result value, so only a success result with neither flag
        /// gives 200.
        /// </summary>
        private ActionResult<InternalNewsResult> ToAction(InternalNewsResult result)
        {
            if (result.IsNotFound) return NotFound(result);
            if (result.IsForbidden) return StatusCode(StatusCodes.Status403Forbidden, result);
            return result.Result == Lada.Framework.DTO.Result.Success ? Ok(result) : BadRequest(result);
        }

        /// <summary>
        /// A new actor is built on each call from the current claims. A null user name becomes an
        /// empty string, so the services never receive null for it.
        /// </summary>
        private InternalNewsActor Actor()
        {
            var cu = UserHelper.GetCurrentUser(User);
            return new InternalNewsActor(cu.UserId, cu.UserName ?? string.Empty);
        }
    }
}
