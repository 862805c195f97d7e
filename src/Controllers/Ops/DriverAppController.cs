/*
 * Serves the driver mobile app's HTTP API: a dashboard, financial figures, order searches, order
 * details and the four pickup and delivery status updates. Every action reads the caller from the
 * request principal with UserHelper.GetCurrentUser and answers 400 when there is no user or its
 * UserId is not positive. It then passes that id, together with any body or route data, to one of
 * three injected services and returns the result as 200. Write actions first stamp the caller's id
 * and user name onto the body model. Any exception from a service call becomes a 500 with a fixed
 * Vietnamese message.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;
using Soldevel.BackEnd.Infrastructures.Services.DriverApp;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Ops
{
    /// <summary>
    /// The route resolves to api/DriverApp. The class-level [Authorize] needs an authenticated
    /// caller, and each action also needs its own role named "DriverApp.&lt;Action&gt;"; a request
    /// must pass both checks.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class DriverAppController : ControllerBase
    {
        /// <summary>
        /// Dashboard data comes from this service; order search, order detail and the status
        /// updates go through _driverAppOrderService; financial data goes through
        /// _driverFinService.
        /// </summary>
        private readonly IDriverAppService _driverAppService;
        private readonly IDriverAppOrderService _driverAppOrderService;
        private readonly IDriverFinService _driverFinService;

        /// <summary>
        /// The services come from dependency injection and are only read afterwards. A call on a
        /// null service would throw inside an action's try block, so the client would get a 500.
        /// </summary>
        public DriverAppController(IDriverAppService driverAppService, IDriverAppOrderService driverAppOrderService, IDriverFinService driverFinService)
        {
            _driverAppService = driverAppService;
            _driverAppOrderService = driverAppOrderService;
            _driverFinService = driverFinService;
        }

        #region Dashboard

        /// <summary>
        /// Lấy dữ liệu dashboard cho driver
        /// </summary>
        /// <returns>Dashboard data</returns>
        [HttpGet("GetDashboard")]
        [Authorize(Roles = "DriverApp.GetDashboard")]
        public async Task<IActionResult> GetDashboard()
        {
            var account = UserHelper.GetCurrentUser(User);
            if (account == null)
            {
                return BadRequest("Không có người dùng");
            }

            // A user can exist but carry an id of 0 or below, for example when the claim is absent
            // or does not parse. Such a caller is stopped here, before any data query runs.
            if (account.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            // Only the service call sits inside try. The exception is dropped without logging, so
            // the client sees only the status code and the fixed message.
            try
            {
                // The user id from the token is the only input, so the dashboard covers only the
                // signed-in driver.
                var result = await _driverAppService.GetDashboard(userId: account.UserId);
                return Ok(result);
            }
            catch (Exception)
            {
                return StatusCode(500, "Đã xảy ra lỗi khi lấy dữ liệu dashboard");
            }
        }

        #endregion

        #region Financial

        /// <summary>
        /// Lấy thông tin tài chính của driver
        /// </summary>
        /// <returns>Financial info</returns>
        [HttpGet("GetFinancialInfo")]
        [Authorize(Roles = "DriverApp.GetFinancialInfo")]
        public async Task<IActionResult> GetFinancialInfo()
        {
            var account = UserHelper.GetCurrentUser(User);
            if (account == null)
            {
                return BadRequest("Không có người dùng");
            }

            if (account.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            try
            {
                // This uses the finance service rather than the dashboard service, though the
                // identity checks above are the same.
                var result = await _driverFinService.GetDriverFinancialInfo(userId: account.UserId);
                return Ok(result);
            }
            catch (Exception)
            {
                return StatusCode(500, "Đã xảy ra lỗi khi lấy thông tin tài chính");
            }
        }

        /// <summary>
        /// Tìm kiếm đơn hàng cho màn hình tài chính driver
        /// </summary>
        /// <param name="param">Tham số tìm kiếm</param>
        /// <returns>Danh sách đơn hàng</returns>
        [HttpPost("SearchFinancialOrders")]
        [Authorize(Roles = "DriverApp.SearchFinancialOrders")]
        public async Task<IActionResult> SearchFinancialOrders([FromBody] SmartTableParam param)
        {
            var account = UserHelper.GetCurrentUser(User);
            if (account == null)
            {
                return BadRequest("Không có người dùng");
            }

            if (account.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            try
            {
                // The paging, sorting and filter settings in the body are passed on unchanged. The
                // user id is taken from the token and is not read from the body.
                var result = await _driverFinService.Search(param: param, userId: account.UserId);
                return Ok(result);
            }
            catch (Exception)
            {
                return StatusCode(500, "Đã xảy ra lỗi khi tìm kiếm đơn hàng tài chính");
            }
        }

        #endregion

        #region Orders

        /// <summary>
        /// Tìm kiếm đơn hàng cho driver
        /// </summary>
        /// <param name="param">Tham số tìm kiếm</param>
        /// <returns>Danh sách đơn hàng</returns>
        [HttpPost("SearchOrders")]
        [Authorize(Roles = "DriverApp.SearchOrders")]
        public async Task<IActionResult> SearchOrders([FromBody] SmartTableParam param)
        {
            var account = UserHelper.GetCurrentUser(User);
            if (account == null)
            {
                return BadRequest("Không có người dùng");
            }

            if (account.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            try
            {
                // This takes the same SmartTableParam shape as SearchFinancialOrders but goes to
                // the order service, so the two endpoints can return different order lists.
                var result = await _driverAppOrderService.Search(param: param, userId: account.UserId);
                return Ok(result);
            }
            catch (Exception)
            {
                return StatusCode(500, "Đã xảy ra lỗi khi tìm kiếm đơn hàng");
            }
        }

        /// <summary>
        /// Lấy chi tiết đơn hàng (path)
        /// </summary>
        /// <param name="id">Id đơn hàng</param>
        /// <returns>Chi tiết đơn hàng</returns>
        [HttpGet("GetOrder/{id}")]
        [Authorize(Roles = "DriverApp.GetOrder")]
        public async Task<IActionResult> GetOrder(int id)
        {
            var account = UserHelper.GetCurrentUser(User);
            if (account == null)
            {
                return BadRequest("Không có người dùng");
            }

            if (account.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            try
            {
                // The route id and the caller's id go to the service together. Whether a driver
                // may see another driver's order is decided there and not in this action.
                var result = await _driverAppOrderService.GetById(id: id, userId: account.UserId);
                return Ok(result);
            }
            catch (Exception)
            {
                return StatusCode(500, "Đã xảy ra lỗi khi lấy thông tin đơn hàng");
            }
        }

        /// <summary>
        /// Lấy chi tiết đơn hàng (query)
        /// </summary>
        /// <param name="id">Id đơn hàng</param>
        /// <returns>Chi tiết đơn hàng</returns>
        [HttpGet("GetOrder")]
        [Authorize(Roles = "DriverApp.GetOrder")]
        public Task<IActionResult> GetOrderByQuery([FromQuery] int id)
        {
            // This lets a client call GET api/DriverApp/GetOrder?id=5 and get the same result as
            // GET api/DriverApp/GetOrder/5. The task is returned directly, so the user checks and
            // the 500 handling all come from GetOrder. A request with no id binds the int to 0,
            // and that 0 is passed on.
            return GetOrder(id);
        }

        /// <summary>
        /// Cập nhật trạng thái Đã lấy hàng
        /// </summary>
        /// <param name="model">Model cập nhật lấy hàng</param>
        /// <returns>Kết quả cập nhật</returns>
        [HttpPost("Pickup")]
        [Authorize(Roles = "DriverApp.Pickup")]
        public async Task<IActionResult> Pickup([FromBody] DriverAppPickupModel model)
        {
            var account = UserHelper.GetCurrentUser(User);
            if (account == null)
            {
                return BadRequest("Không có người dùng");
            }

            if (account.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            // Any UpdatedBy or UpdatedByUserName sent by the client is overwritten, so the audit
            // fields always show the token's user. These lines sit outside try, but
            // [ApiController] already answers 400 for a body that fails to bind, before the action
            // runs.
            model.UpdatedBy = account.UserId;
            model.UpdatedByUserName = account.UserName;

            try
            {
                // The whole model goes to the service, which decides how the order changes.
                var result = await _driverAppOrderService.Pickup(model: model);
                return Ok(result);
            }
            catch (Exception)
            {
                return StatusCode(500, "Đã xảy ra lỗi khi cập nhật trạng thái lấy hàng");
            }
        }

        /// <summary>
        /// Cập nhật trạng thái Lấy hàng thất bại
        /// </summary>
        [HttpPost("PickupFail")]
        [Authorize(Roles = "DriverApp.PickupFail")]
        public async Task<IActionResult> PickupFail([FromBody] DriverAppFailModel model)
        {
            // PickupFail and DeliveryFail both take DriverAppFailModel. The service method called,
            // not the model, decides whether the failure counts as a pickup or a delivery.
            var account = UserHelper.GetCurrentUser(User);
            if (account == null)
            {
                return BadRequest("Không có người dùng");
            }

            if (account.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            // The audit fields are stamped here as in Pickup, and this must happen before the
            // service call to take effect.
            model.UpdatedBy = account.UserId;
            model.UpdatedByUserName = account.UserName;

            try
            {
                var result = await _driverAppOrderService.PickupFail(model: model);
                return Ok(result);
            }
            catch (Exception)
            {
                return StatusCode(500, "Đã xảy ra lỗi khi cập nhật trạng thái lấy hàng thất bại");
            }
        }

        /// <summary>
        /// Cập nhật trạng thái Đã giao hàng
        /// </summary>
        [HttpPost("Delivery")]
        [Authorize(Roles = "DriverApp.Delivery")]
        public async Task<IActionResult> Delivery([FromBody] DriverAppDeliveryModel model)
        {
            var account = UserHelper.GetCurrentUser(User);
            if (account == null)
            {
                return BadRequest("Không có người dùng");
            }

            if (account.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            model.UpdatedBy = account.UserId;
            model.UpdatedByUserName = account.UserName;

            try
            {
                // DriverAppDeliveryModel is used only by this action.
                var result = await _driverAppOrderService.Delivery(model: model);
                return Ok(result);
            }
            catch (Exception)
            {
                return StatusCode(500, "Đã xảy ra lỗi khi cập nhật trạng thái giao hàng");
            }
        }

        /// <summary>
        /// Cập nhật trạng thái Giao hàng thất bại
        /// </summary>
        [HttpPost("DeliveryFail")]
        [Authorize(Roles = "DriverApp.DeliveryFail")]
        public async Task<IActionResult> DeliveryFail([FromBody] DriverAppFailModel model)
        {
            var account = UserHelper.GetCurrentUser(User);
            if (account == null)
            {
                return BadRequest("Không có người dùng");
            }

            if (account.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            // The same stamping applies, so a delivery failure is recorded under the caller who
            // made this request.
            model.UpdatedBy = account.UserId;
            model.UpdatedByUserName = account.UserName;

            try
            {
                var result = await _driverAppOrderService.DeliveryFail(model: model);
                return Ok(result);
            }
            catch (Exception)
            {
                return StatusCode(500, "Đã xảy ra lỗi khi cập nhật trạng thái giao hàng thất bại");
            }
        }

        #endregion
    }
}
