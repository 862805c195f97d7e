/*
 * Gives the content store controllers two shared helpers: building the acting user for service
 * calls and turning a ContentStoreResult into an HTTP response.
 */
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.ContentStore;

public abstract class ContentStoreControllerBase : ControllerBase
{
    /// <summary>
    /// Builds the actor from the current user. A null user name becomes an empty string, and
    /// RequestId takes the request's TraceIdentifier.
    /// </summary>
    protected ContentActor Actor()
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        return new ContentActor
        {
            UserId = currentUser.UserId,
            UserName = currentUser.UserName ?? string.Empty,
            RequestId = HttpContext.TraceIdentifier
        };
    }

    /// <summary>
    /// On success the given status is used, 200 unless the caller passes one. On failure
    /// ContentStoreErrorCodes.ToHttpStatus maps the error code instead. The full result object is
    /// the body in both cases.
    /// </summary>
    protected IActionResult FromResult<T>(ContentStoreResult<T> r, int statusCode = StatusCodes.Status200OK)
    {
        if (r.Success)
            return StatusCode(statusCode, r);

        return StatusCode(ContentStoreErrorCodes.ToHttpStatus(r.ErrorCode), r);
    }
}
