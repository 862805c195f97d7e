/*
 * Lets a caller with the matching role register two Hangfire recurring jobs that run
 * location-service updates every minute, one for ward coordinates and one for endpoint distances.
 * The actions only schedule the work, and Hangfire runs it later. A scheduling error comes back as
 * 400 with the exception message.
 */
using System;
using System.Threading.Tasks;
using Hangfire;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Systems
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class GoogleMapController : ControllerBase
    {
        private readonly IGoogleMapService _googleMapService;
        private readonly ILocationService _locationService;

        public GoogleMapController(
            IGoogleMapService googleMapService,
            ILocationService locationService)
        {
            _googleMapService = googleMapService;
            _locationService = locationService;
        }

        [HttpGet("GetLatLngJob")]
        [Authorize(Roles = "GoogleMap.GetLatLngJob")]
        public IActionResult GetLatLngJob()
        {
            try
            {
                // AddOrUpdate keys the job by its id, so calling this endpoint again replaces the
                // schedule instead of adding a second job. Hangfire stores the call as an
                // interface method to invoke later, not as this controller instance.
                RecurringJob.AddOrUpdate("UpdateWardLatLong", () => _locationService.UpdateWardLatLong(), Cron.Minutely());
                return Ok("GetLatLngJob - Kích hoạt công việc lấy tọa độ (lat, long) của phường/xã");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpGet("GetDistanceJob")]
        [Authorize(Roles = "GoogleMap.GetDistanceJob")]
        public async Task<IActionResult> GetDistanceJob()
        {
            try
            {
                RecurringJob.AddOrUpdate("GetDistanceJob", () => _locationService.UpdateEndPointsDistance(), Cron.Minutely());
                return Ok("GetDistanceJob - Kích hoạt công việc lấy khoảng cách của EndPoints");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
    }
}
