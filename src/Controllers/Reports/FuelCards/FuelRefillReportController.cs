/*
 * Exposes fuel refill reports over HTTP, grouped by driver, by date and by truck. Each grouping
 * can be read as table data through one service or exported to Excel through a second service.
 * Every action takes the same SmartTableParam body and passes it unchanged to the matching service
 * method. The controller only turns the outcome into a status code. The two services are injected
 * once and never reassigned, so no state is kept between requests.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Results.FuelCards;
using Soldevel.BackEnd.Infrastructures.Services.Report.FuelCards;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Reports.FuelCards
{
    /// <summary>
    /// The class-level Authorize requires an authenticated caller for every action. Each action's
    /// own role attribute is checked on top of it, so a caller needs both a valid identity and that
    /// specific role.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class FuelRefillReportController : ControllerBase
    {
        /// <summary>
        /// Supplies the report rows returned by the Get actions.
        /// </summary>
        private readonly IFuelRefillReportService _fuelRefillReportService;
        /// <summary>
        /// Supplies the Excel exports, whose result carries its own Success or Error flag.
        /// </summary>
        private readonly IFuelRefillReportExcelService _fuelRefillReportExcelService;

        public FuelRefillReportController(
            IFuelRefillReportService fuelRefillReportService,
            IFuelRefillReportExcelService fuelRefillReportExcelService)
        {
            _fuelRefillReportService = fuelRefillReportService;
            _fuelRefillReportExcelService = fuelRefillReportExcelService;
        }

        [HttpPost("GetByDriver")]
        [Authorize(Roles = "FuelRefillReport.GetByDriver")]
        public async Task<IActionResult> GetByDriver([FromBody] SmartTableParam param)
        {
            // Any exception from the service becomes a 400 whose body holds only the exception
            // message. Unlike the export actions, these Get actions never answer with a separate
            // server-error status.
            try
            {
                var result = await _fuelRefillReportService.GetFuelRefillReportByDriverAsync(param);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }

        [HttpPost("GetByDate")]
        [Authorize(Roles = "FuelRefillReport.GetByDate")]
        public async Task<IActionResult> GetByDate([FromBody] SmartTableParam param)
        {
            try
            {
                var result = await _fuelRefillReportService.GetFuelRefillReportByDateAsync(param);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }

        [HttpPost("ExportByDriver")]
        [Authorize(Roles = "FuelRefillReport.ExportByDriver")]
        public async Task<ActionResult<FuelRefillReportExcelResult>> ExportByDriver([FromBody] SmartTableParam param)
        {
            try
            {
                var result = await _fuelRefillReportExcelService.ExportByDriverAsync(param);

                // A result that is not Success is still returned whole, with status 400, so the
                // client sees the service's own message. Only a thrown exception produces a 500.
                if (result.Result == Result.Success)
                {
                    return Ok(result);
                }
                else
                {
                    return BadRequest(result);
                }
            }
            catch (Exception ex)
            {
                // Builds a fresh result marked Error, with a fixed prefix followed by the
                // exception message. Clients therefore read the same shape whether the export
                // failed normally or threw.
                return StatusCode(500, new FuelRefillReportExcelResult
                {
                    Result = Result.Error,
                    Message = $"Lỗi hệ thống: {ex.Message}"
                });
            }
        }

        [HttpPost("ExportByDate")]
        [Authorize(Roles = "FuelRefillReport.ExportByDate")]
        public async Task<ActionResult<FuelRefillReportExcelResult>> ExportByDate([FromBody] SmartTableParam param)
        {
            try
            {
                // Same mapping as ExportByDriver: Success gives 200, any other result gives 400,
                // and an exception gives 500.
                var result = await _fuelRefillReportExcelService.ExportByDateAsync(param);

                if (result.Result == Result.Success)
                {
                    return Ok(result);
                }
                else
                {
                    return BadRequest(result);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new FuelRefillReportExcelResult
                {
                    Result = Result.Error,
                    Message = $"Lỗi hệ thống: {ex.Message}"
                });
            }
        }

        [HttpPost("GetByTruck")]
        [Authorize(Roles = "FuelRefillReport.GetByTruck")]
        public async Task<IActionResult> GetByTruck([FromBody] SmartTableParam param)
        {
            try
            {
                // Same error handling as GetByDriver: any exception becomes a 400 carrying its
                // message.
                var result = await _fuelRefillReportService.GetFuelRefillReportByTruckAsync(param);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.Message });
            }
        }

        [HttpPost("ExportByTruck")]
        [Authorize(Roles = "FuelRefillReport.ExportByTruck")]
        public async Task<ActionResult<FuelRefillReportExcelResult>> ExportByTruck([FromBody] SmartTableParam param)
        {
            try
            {
                // Same three-way mapping as the other exports.
                var result = await _fuelRefillReportExcelService.ExportByTruckAsync(param);

                if (result.Result == Result.Success)
                {
                    return Ok(result);
                }
                else
                {
                    return BadRequest(result);
                }
            }
            catch (Exception ex)
            {
                return StatusCode(500, new FuelRefillReportExcelResult
                {
                    Result = Result.Error,
                    Message = $"Lỗi hệ thống: {ex.Message}"
                });
            }
        }
    }
}
