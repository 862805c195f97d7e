/*
 * Publishes create, list and revoke operations on content access tokens as HTTP endpoints, each
 * forwarding straight to the injected token service. Every action needs an authenticated caller
 * holding the ContentStore.ManageToken role, because both class-level Authorize attributes apply
 * together.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.ContentStore
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    [Authorize(Roles = "ContentStore.ManageToken")]
    public class ContentAccessTokenController : ContentStoreControllerBase
    {
        private readonly IContentAccessTokenService _service;

        public ContentAccessTokenController(IContentAccessTokenService service)
        {
            _service = service;
        }

        [HttpPost("Create")]
        public async Task<IActionResult> Create([FromBody] ContentAccessTokenCreateModel model)
        {
            // Write operations pass the base controller's Actor() to the service and hand its
            // result to FromResult along with the status to use on success: 201 here, 200 for
            // Revoke.
            var result = await _service.Create(model, Actor());
            return FromResult(result, StatusCodes.Status201Created);
        }

        [HttpGet("List")]
        public async Task<IActionResult> List(int? userId = null, bool includeRevoked = false)
        {
            var rows = await _service.List(userId, includeRevoked);
            return Ok(rows);
        }

        [HttpPost("Revoke/{id:int}")]
        public async Task<IActionResult> Revoke(int id, [FromBody] ContentAccessTokenRevokeModel? model)
        {
            // The body is nullable, so a revoke sent without one passes a null reason.
            var result = await _service.Revoke(id, model?.Reason, Actor());
            return FromResult(result, StatusCodes.Status200OK);
        }
    }
}
