/*
 * Exposes HR attendance actions over HTTP POST. Each action passes a user id to IAttendanceService
 * and returns the service result as JSON via NotNull().ToJson(). Self-service routes take that id
 * from the caller's NameIdentifier claim, converted with ToInt. The admin routes take it from the
 * URL instead. The two history routes also read a JSON filter from the request body and pass the
 * HTTP response to SetTotalToHeader before serializing.
 */
using System.Security.Claims;
using Soldevel.BackEnd.Libraries.AccessControl;
using Soldevel.BackEnd.WebUtilities.BaseControllers;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Hr
{
    [ApiRoute("hr/attendance")]
    public partial class AttendanceController(
        IAttendanceService attendanceService
    ) : BaseApiController
    {
        /// <summary>
        /// Pages through the signed-in user's attendance history, with page and pageSize coming
        /// from the query string (defaults 1 and 10).
        /// </summary>
        [Route("my-history"), HttpPost, XAuthorize]
        public async Task<IActionResult> GetMyHistoryAsync(
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 10
        )
        {
            // Passes "{}" to the body reader as its fallback filter text.
            var jsonFilter = await GetJsonFromRequestBodyAsync("{}");

            var result = await attendanceService.GetMyHistoryAsync(
                User.FindFirstValue(ClaimTypes.NameIdentifier).ToInt(),
                page,
                pageSize,
                jsonFilter
            ).ConfigureAwait(false);
            // SetTotalToHeader receives Response before the result is serialized, so paging totals
            // can travel outside the JSON body.
            return JsonContent(result.NotNull()
                .SetTotalToHeader(Response)
                .ToJson());
        }

        [Route("check-in"), HttpPost, XAuthorize]
        public async Task<IActionResult> CheckInAsync(
            [FromForm] decimal? odo,
            [FromForm] decimal? latitude,
            [FromForm] decimal? longitude,
            [FromForm] IFormFile? media
        )
        {
            // All form fields are optional. When no file is uploaded, media?. makes both the
            // stream and the file name null.
            var saveResult = await attendanceService.CheckInAsync(
                User.FindFirstValue(ClaimTypes.NameIdentifier).ToInt(),
                odo,
                latitude,
                longitude,
                media?.OpenReadStream(),
                media?.FileName
            ).ConfigureAwait(false);

            return JsonContent(saveResult.NotNull()
                                      .ToJson());
        }

        [Route("check-out"), HttpPost, XAuthorize]
        public async Task<IActionResult> CheckOutAsync(
            [FromForm] decimal? odo,
            [FromForm] decimal? latitude,
            [FromForm] decimal? longitude,
            [FromForm] IFormFile? media
        )
        {
            // Check-out passes the same arguments, in the same order, as check-in, only to
            // CheckOutAsync.
            var saveResult = await attendanceService.CheckOutAsync(
                User.FindFirstValue(ClaimTypes.NameIdentifier).ToInt(),
                odo,
                latitude,
                longitude,
                media?.OpenReadStream(),
                media?.FileName
            ).ConfigureAwait(false);

            return JsonContent(saveResult.NotNull()
                                      .ToJson());
        }

        [Route("today-status"), HttpPost, XAuthorize]
        public async Task<IActionResult> GetTodayStatusAsync()
        {
            // Takes no input besides the caller's claim, so the answer always concerns the
            // signed-in user.
            var result = await attendanceService.GetTodayStatusAsync(
                User.FindFirstValue(ClaimTypes.NameIdentifier).ToInt()
            ).ConfigureAwait(false);
            return JsonContent(result.NotNull().ToJson());
        }

        [Route("check-in-status"), HttpPost, XAuthorize]
        public async Task<IActionResult> GetCheckInStatusAsync()
        {
            var result = await attendanceService.GetCheckInStatusAsync(
                User.FindFirstValue(ClaimTypes.NameIdentifier).ToInt()
            ).ConfigureAwait(false);
            return JsonContent(result.NotNull().ToJson());
        }

        [Route("admin/{userId}/history"), HttpPost, XAuthorize]
        public async Task<IActionResult> GetHistoryForAdminAsync(
            [FromRoute] int userId,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 10
        )
        {
            var jsonFilter = await GetJsonFromRequestBodyAsync("{}");

            // Reuses the self-service history method; only the id differs, taken from the route
            // rather than from the claim.
            var result = await attendanceService.GetMyHistoryAsync(
                userId,
                page,
                pageSize,
                jsonFilter
            ).ConfigureAwait(false);
            return JsonContent(result.NotNull()
                .SetTotalToHeader(Response)
                .ToJson());
        }

        [Route("admin/{userId}/latest-odo"), HttpPost, XAuthorize]
        public async Task<IActionResult> GetLatestOdoForAdminAsync(
            [FromRoute] int userId
        )
        {
            // Looks up the latest odometer value for the user given in the route.
            var result = await attendanceService.GetLatestOdoAsync(userId)
                                                 .ConfigureAwait(false);
            return JsonContent(result.NotNull()
                                     .ToJson());
        }
    }
}
