/*
 * Records the outcome of each step a driver performs on an order: pickup, delivery and return,
 * each with a success and a failure action. It also looks up failure reasons by type. The six
 * status actions share one sequence. Each reads the caller from the request principal, reloads
 * that user through the user service, and rejects a user that is missing, has an id of zero or
 * less, or is locked. It then sets the model's UpdatedBy and UpdatedByUserName from the stored
 * record and passes the model to the matching order service method. Models bind from form data, so
 * clients post forms rather than JSON.
 */
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models;
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;
using Soldevel.BackEnd.Infrastructures.Services.DriverApp;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.OrderBusiness;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.DriverApp;

[Route("api/[controller]")]
[ApiController]
[Authorize]

public class DriverOrderOpsController : ControllerBase
{
    private readonly IDriverAppOrderService _driverAppOrderService;
    /// <summary>
    /// Used only to reload the caller's stored record for the lock check and the audit fields.
    /// </summary>
    private readonly IUserService _userService;
    /// <summary>
    /// Used only by GetFailReasons.
    /// </summary>
    private readonly IOrderFailReasonService _orderFailReasonService;

    public DriverOrderOpsController(IDriverAppOrderService driverAppOrderService, IUserService userService, IOrderFailReasonService orderFailReasonService)
    {
        _driverAppOrderService = driverAppOrderService;
        _userService = userService;
        _orderFailReasonService = orderFailReasonService;
    }

    /// <summary>
    /// The class-level Authorize requires an authenticated caller. Each action's Authorize(Roles =
    /// ...) also requires that action's own role, so every operation is granted separately.
    /// </summary>
    [HttpPostAttribute("Pickup")]
    [Authorize(Roles = "DriverApp.Pickup")]
    public async Task<IActionResult> Pickup([FromForm] DriverAppPickupModel model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser == null)
        {
            return BadRequest("Không có người dùng");
        }

        if (currentUser.UserId <= 0)
        {
            return BadRequest("Không xác định được người dùng");
        }

        // The principal only supplies an id. The user is reloaded so that a locked account is
        // refused while its principal still authenticates, and so that the user name comes from
        // the stored record.
        var driverItem = await _userService.GetByIdAsync(currentUser.UserId);
        if (driverItem == null || driverItem.Id <= 0 || driverItem.IsLocked)
        {
            return BadRequest("Tài khoản không hợp lệ!");
        }

        // These fields are overwritten after binding, so any UpdatedBy or UpdatedByUserName sent
        // in the form is replaced. The service sees the stored user's id and name.
        model.UpdatedBy = driverItem.Id;
        model.UpdatedByUserName = driverItem.UserName;

        // Only the service call is inside the try block. The checks above return 400, and any
        // exception from Pickup becomes a 500 with a fixed message.
        try
        {
            var resultTrack = await _driverAppOrderService.Pickup(model);
            return Ok(resultTrack);
        }
        catch (Exception)
        {
            return StatusCode(500, "Đã xảy ra lỗi khi cập nhật trạng thái lấy hàng");
        }
    }

    /// <summary>
    /// PickupFail, DeliveryFail and ReturnFail all bind DriverAppFailModel. They differ only in
    /// which service method gets the model and in the 500 message.
    /// </summary>
    [HttpPostAttribute("PickupFail")]
    [Authorize(Roles = "DriverApp.PickupFail")]
    public async Task<IActionResult> PickupFail([FromForm] DriverAppFailModel model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser == null)
        {
            return BadRequest("Không có người dùng");
        }

        if (currentUser.UserId <= 0)
        {
            return BadRequest("Không xác định được người dùng");
        }

        var driverItem = await _userService.GetByIdAsync(currentUser.UserId);
        if (driverItem == null || driverItem.Id <= 0 || driverItem.IsLocked)
        {
            return BadRequest("Tài khoản không hợp lệ!");
        }

        model.UpdatedBy = driverItem.Id;
        model.UpdatedByUserName = driverItem.UserName;

        try
        {
            var resultTrack = await _driverAppOrderService.PickupFail(model);
            return Ok(resultTrack);
        }
        catch (Exception)
        {
            return StatusCode(500, "Đã xảy ra lỗi khi cập nhật trạng thái lấy hàng thất bại");
        }
    }

    /// <summary>
    /// Delivery uses DriverAppDeliveryModel and Return uses DriverAppReturnModel. Both follow the
    /// same check, stamp and call sequence as Pickup.
    /// </summary>
    [HttpPostAttribute("Delivery")]
    [Authorize(Roles = "DriverApp.Delivery")]
    public async Task<IActionResult> Delivery([FromForm] DriverAppDeliveryModel model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser == null)
        {
            return BadRequest("Không có người dùng");
        }

        if (currentUser.UserId <= 0)
        {
            return BadRequest("Không xác định được người dùng");
        }

        var driverItem = await _userService.GetByIdAsync(currentUser.UserId);
        if (driverItem == null || driverItem.Id <= 0 || driverItem.IsLocked)
        {
            return BadRequest("Tài khoản không hợp lệ!");
        }

        model.UpdatedBy = driverItem.Id;
        model.UpdatedByUserName = driverItem.UserName;

        try
        {
            var resultTrack = await _driverAppOrderService.Delivery(model);
            return Ok(resultTrack);
        }
        catch (Exception)
        {
            return StatusCode(500, "Đã xảy ra lỗi khi cập nhật trạng thái giao hàng");
        }
    }

    [HttpPostAttribute("DeliveryFail")]
    [Authorize(Roles = "DriverApp.DeliveryFail")]
    public async Task<IActionResult> DeliveryFail([FromForm] DriverAppFailModel model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser == null)
        {
            return BadRequest("Không có người dùng");
        }

        if (currentUser.UserId <= 0)
        {
            return BadRequest("Không xác định được người dùng");
        }

        var driverItem = await _userService.GetByIdAsync(currentUser.UserId);
        if (driverItem == null || driverItem.Id <= 0 || driverItem.IsLocked)
        {
            return BadRequest("Tài khoản không hợp lệ!");
        }

        model.UpdatedBy = driverItem.Id;
        model.UpdatedByUserName = driverItem.UserName;

        try
        {
            var resultTrack = await _driverAppOrderService.DeliveryFail(model);
            return Ok(resultTrack);
        }
        catch (Exception)
        {
            return StatusCode(500, "Đã xảy ra lỗi khi cập nhật trạng thái giao hàng thất bại");
        }
    }

    [HttpPostAttribute("Return")]
    [Authorize(Roles = "DriverApp.Return")]
    public async Task<IActionResult> Return([FromForm] DriverAppReturnModel model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser == null)
        {
            return BadRequest("Không có người dùng");
        }

        if (currentUser.UserId <= 0)
        {
            return BadRequest("Không xác định được người dùng");
        }

        var driverItem = await _userService.GetByIdAsync(currentUser.UserId);
        if (driverItem == null || driverItem.Id <= 0 || driverItem.IsLocked)
        {
            return BadRequest("Tài khoản không hợp lệ!");
        }

        model.UpdatedBy = driverItem.Id;
        model.UpdatedByUserName = driverItem.UserName;

        try
        {
            var resultTrack = await _driverAppOrderService.Return(model);
            return Ok(resultTrack);
        }
        catch (Exception)
        {
            return StatusCode(500, "Đã xảy ra lỗi khi cập nhật trạng thái trả hàng");
        }
    }

    [HttpPostAttribute("ReturnFail")]
    [Authorize(Roles = "DriverApp.ReturnFail")]
    public async Task<IActionResult> ReturnFail([FromForm] DriverAppFailModel model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        if (currentUser == null)
        {
            return BadRequest("Không có người dùng");
        }

        if (currentUser.UserId <= 0)
        {
            return BadRequest("Không xác định được người dùng");
        }

        var driverItem = await _userService.GetByIdAsync(currentUser.UserId);
        if (driverItem == null || driverItem.Id <= 0 || driverItem.IsLocked)
        {
            return BadRequest("Tài khoản không hợp lệ!");
        }

        model.UpdatedBy = driverItem.Id;
        model.UpdatedByUserName = driverItem.UserName;

        try
        {
            var resultTrack = await _driverAppOrderService.ReturnFail(model);
            return Ok(resultTrack);
        }
        catch (Exception)
        {
            return StatusCode(500, "Đã xảy ra lỗi khi cập nhật trạng thái trả hàng thất bại");
        }
    }
    
    // GET: api/DriverOrderOps/GetFailReasons
    /// <summary>
    /// Lấy danh sách lý do thất bại theo loại
    /// </summary>
    /// <param name="type">Loại lý do</param>
    /// <returns>Danh sách lý do thất bại</returns>
    [HttpGetAttribute("GetFailReasons")]
    [Authorize(Roles = "DriverApp.GetFailReasons")]
    public async Task<IActionResult> GetFailReasons(int type)
    {
        // Unlike the status actions, this one does not read the caller; the result depends only on
        // type. type has no source attribute and no route placeholder, so it binds from the query
        // string. The class and role Authorize attributes still apply.
        var result = await _orderFailReasonService.GetByType(type);
        return Ok(result);
    }
}
