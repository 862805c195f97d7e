/*
 * Serves the reader-side internal news API for any authenticated user: the feed, a single post,
 * marking read, acknowledging, the unread count and navigation data. Each action takes the current
 * user's id, plus the user name where a record is written or nav data is built, and passes it to
 * the news service. Unlike the admin controller, its ToAction has no forbidden branch, so a
 * forbidden result becomes 400 unless it also reports success.
 */
using System.Security.Claims;
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Soldevel.BackEnd.Infrastructures.Services.InternalNews;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.InternalNews
{
    [Route("api/InternalNews")]
    [ApiController]
    [Authorize]
    public class InternalNewsController : ControllerBase
    {
        private readonly IInternalNewsService _service;

        public InternalNewsController(IInternalNewsService service)
        {
            _service = service;
        }

        /// <summary>
        /// This [Authorize] repeats the class-level one and names no roles, so any signed-in user
        /// can read the feed, scoped by their user id.
        /// </summary>
        [HttpPost("feed")]
        [Authorize]
        public async Task<ActionResult<SmartTableResult<InternalNewsFeedItem>>> Feed([FromBody] SmartTableParam param)
        {
            var result = await _service.FeedAsync(param, UserHelper.GetCurrentUser(User).UserId);
            return Ok(result);
        }

        [HttpGet("{id:int}")]
        [Authorize]
        public async Task<ActionResult<InternalNewsDetailItem>> GetById(int id)
        {
            var dto = await _service.GetByIdAsync(id, UserHelper.GetCurrentUser(User).UserId);
            // A null from the service, for a missing or inaccessible post, becomes 404 with a
            // not-found result body.
            return dto == null ? NotFound(InternalNewsResult.NotFound("Không tìm thấy bài.")) : Ok(dto);
        }

        [HttpPost("{id:int}/read")]
        [Authorize]
        public async Task<ActionResult<InternalNewsResult>> MarkRead(int id)
        {
            var cu = UserHelper.GetCurrentUser(User);
            // A null user name is replaced by an empty string before being passed to the service.
            var result = await _service.MarkReadAsync(id, cu.UserId, cu.UserName ?? string.Empty);
            return ToAction(result);
        }

        [HttpPost("{id:int}/acknowledge")]
        [Authorize]
        public async Task<ActionResult<InternalNewsResult>> Acknowledge(int id)
        {
            var cu = UserHelper.GetCurrentUser(User);
            var result = await _service.AcknowledgeAsync(id, cu.UserId, cu.UserName ?? string.Empty);
            return ToAction(result);
        }

        [HttpGet("unread-count")]
        [Authorize]
        public async Task<ActionResult<InternalNewsCountItem>> UnreadCount()
        {
            var dto = new InternalNewsCountItem();
            // The count object is created first and then filled from the service, so the client
            // always gets an object rather than a bare number.
            dto.Count = await _service.UnreadCountAsync(UserHelper.GetCurrentUser(User).UserId);
            return Ok(dto);
        }

        [HttpGet("nav")]
        [Authorize]
        public async Task<ActionResult<InternalNewsNavItem>> Nav()
        {
            var cu = UserHelper.GetCurrentUser(User);
            var dto = await _service.NavAsync(cu.UserId, cu.UserName ?? string.Empty);
            return Ok(dto);
        }

        private ActionResult<InternalNewsResult> ToAction(InternalNewsResult result)
        {
            // Only not-found is special-cased. Every other failure, including one the service
            // marks forbidden, is reported as 400.
            if (result.IsNotFound) return NotFound(result);
            return result.Result == Lada.Framework.DTO.Result.Success ? Ok(result) : BadRequest(result);
        }
    }
}
