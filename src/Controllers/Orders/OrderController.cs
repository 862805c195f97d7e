/*
 * Exposes order operations over HTTP under api/Order: searching, creating, tracking, cancelling
 * and reversing a cancellation, exporting to Excel and downloading that export, plus fixed lists
 * for filter dropdowns. Most actions read the caller from the User claims principal through
 * UserHelper, stamp or pass that user's id, and hand the work to the injected IOrderService. They
 * usually return the service result as HTTP 200. Export and download are linked: an export result
 * with no DownloadUrl gets one that points at the Download action, which serves files only from
 * wwwroot/exports/orders.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Updates;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Results;
using Microsoft.Extensions.Options;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using System.Runtime.CompilerServices;
using Soldevel.BackEnd.Infrastructures.DTO.Filters.Orders;
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Controllers.Orders
{
    /// <summary>
    /// The class-level [Authorize] requires an authenticated caller for every action. Most actions
    /// also demand a role named after the operation, while GetAgencyScope and DownloadFile rely on
    /// authentication alone.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class OrderController : ControllerBase
    {
        private readonly IOrderService _orderService;
        /// <summary>
        /// Read once at construction from AppSetting.GoogleMapsApi and passed unchanged into order
        /// creation.
        /// </summary>
        private readonly string _mapApiKey;
        public OrderController(IOptions<AppSetting> options, IOrderService orderService)
        {
            _orderService = orderService;
            _mapApiKey = options.Value.GoogleMapsApi.ApiKey;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "Order.Search")]
        public async Task<IActionResult> Search(SmartTableParam param)
        {
            var curUser = UserHelper.GetCurrentUser(User);
            // Search and SearchByAgency differ only in the role they require and the service
            // method they call; both pass just the caller's user id.
            var result = await _orderService.Search(param, curUser.UserId);
            return Ok(result);
        }

        [HttpPost("SearchByAgency")]
        [Authorize(Roles = "Order.SearchAgency")]
        public async Task<IActionResult> SearchByAgency(SmartTableParam param)
        {
            var curUser = UserHelper.GetCurrentUser(User);
            var result = await _orderService.SearchByAgency(param, curUser.UserId);
            return Ok(result);
        }

        /// <summary>
        /// Returns the agency scope for the current user id and demands no role beyond
        /// authentication.
        /// </summary>
        [HttpGet("agency-scope")]
        public async Task<IActionResult> GetAgencyScope()
        {
            var curUser = UserHelper.GetCurrentUser(User);
            var result = await _orderService.GetAgencyScopeAsync(curUser.UserId);
            return Ok(result);
        }

        //create order
        [HttpPost("CreateOrder")]
        [Authorize(Roles = "Order.CreateOrder")]
        public async Task<IActionResult> CreateOrder(OrderModel model)
        {
            OrderResult result = new OrderResult();
            // Validation failures still return HTTP 200, with Result set to WARNING, so callers
            // must check Result rather than the status code.
            if (!ModelState.IsValid)
            {
                // Builds one Error per model key that has errors and joins that key's messages
                // with newlines. For example, two failures on Phone give Key "Phone" and Message
                // "msg1\nmsg2".
                result.Errors = ModelState.Where(x => x.Value != null
                   && x.Value.Errors != null
                   && x.Value.Errors.Count > 0).Select(x =>
                       new Error
                       {
                           Key = x.Key,
                           Message = string.Join("\n", x.Value?.Errors.Select(v => v.ErrorMessage).ToList() ?? [])
                       }).ToList();
                result.Result = Result.WARNING;
                result.Message = "Model truyền vào chưa hợp lệ";
            }
            else
            {
                var curUser = UserHelper.GetCurrentUser(User);
                // The caller's identity overwrites any UpdatedBy values the client sent.
                model.UpdatedBy = curUser.UserId;
                model.UpdatedByUserName = curUser.UserName;
                // A SaleId of zero or below defaults to the creating user. For example, SaleId 0
                // sent by user 57 becomes 57.
                if (model.SaleId <= 0)
                {
                    model.SaleId = curUser.UserId;
                }
                result = await _orderService.Create(model, _mapApiKey);
            }
            return Ok(result);

        }

        //check Order
        [HttpGet("Tracking")]
        [Authorize(Roles = "Order.Orderdetail")]
        public async Task<IActionResult> Orderdetail(string code)
        {
            var curUser = UserHelper.GetCurrentUser(User);
            // Unlike the search actions, this passes the whole current user object to the service,
            // not only its id.
            var result = await _orderService.OrderDetailByCode(code, curUser);
            return Ok(result);
        }

        [HttpGet("TrackingWithUnits")]
        [Authorize(Roles = "Order.OrderdetailWithUnits")]
        public async Task<IActionResult> OrderdetailWithUnits(string code)
        {
            var curUser = UserHelper.GetCurrentUser(User);
            var result = await _orderService.OrderDetailByCodeWithUnits(code, curUser);
            return Ok(result);
        }

        [HttpPut("Cancel")]
        [Authorize(Roles = "Order.Cancel")]
        public async Task<IActionResult> Cancel(UpdateStatusModel model)
        {
            // Stamps the acting user before delegating. The service result is returned with 200
            // whatever its outcome.
            var curUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = curUser.UserId;
            model.UpdatedByUserName = curUser.UserName;
            var result = await _orderService.Cancel(model);
            return Ok(result);
        }

        [HttpPut("RemoveCancel")]
        [Authorize(Roles = "Order.RemoveCancel")]
        public async Task<IActionResult> RemoveCancel(UpdateStatusModel model)
        {
            // Stamps the user the same way as Cancel, but calls RemoveCancel on the service.
            var curUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = curUser.UserId;
            model.UpdatedByUserName = curUser.UserName;
            var result = await _orderService.RemoveCancel(model);
            return Ok(result);
        }

        /// <summary>
        /// Distinct collapses enum members that share a numeric value into one option. Each option
        /// carries the numeric Value, the member's description as Text and its identifier as Name.
        /// </summary>
        [HttpGet("PaymentMethods")]
        [Authorize(Roles = "Order.Search")]
        public IActionResult GetPaymentMethods()
        {
            // Chuyển đổi sang định dạng phù hợp cho dropdown
            var dropdownOptions = Enum.GetValues<OrderFinEnum.PayFeeType>().Distinct()
    .Select(x => new
    {
        Value = (int)x,
        Text = x.GetDescription(),
        Name = x.ToString()
    })
    .ToList();

            return Ok(dropdownOptions);
        }

        [HttpGet("TimeFilterTypes")]
        [Authorize(Roles = "Order.Search")]
        public IActionResult GetTimeFilterTypes()
        {
            // Each entry pairs a Value key with the names of its range bounds, following Value
            // plus "Start" and "End". For example, PickupTime maps to PickupTimeStart and
            // PickupTimeEnd.
            var timeTypes = new[]
            {
                new
                {
                    Value = "PickupTime",
                    FieldName = "Thời gian lấy hàng",
                    SubText = "Thời gian lấy hàng thành công",
                    FromField = "PickupTimeStart",
                    ToField = "PickupTimeEnd"
                },
                new
                {
                    Value = "DeliveryTime",
                    FieldName = "Thời gian giao hàng",
                    SubText = "Thời gian giao hàng thành công",
                    FromField = "DeliveryTimeStart",
                    ToField = "DeliveryTimeEnd"
                },
                new
                {
                    Value = "HeadFeeTime",
                    FieldName = "Thời gian tổng nhận tiền",
                    SubText = "Thời gian công ty nhận tiền (lấy hàng, giao hàng, chuyển khoản, cấn trừ COD)",
                    FromField = "HeadFeeTimeStart",
                    ToField = "HeadFeeTimeEnd"
                }
            };

            return Ok(timeTypes);
        }

        [HttpPost("Export")]
        [Authorize(Roles = "Order.ExportExcel")]
        public async Task<IActionResult> ExportOrders([FromBody] OrderExcelExportModel model)
        {
            try
            {
                var curUser = UserHelper.GetCurrentUser(User);
                // A caller that cannot be resolved gets 401 before the model is even validated.
                if (curUser == null)
                {
                    return Unauthorized("Không xác định được người dùng");
                }

                // Unlike CreateOrder, an invalid model here returns 400 with the ModelState
                // errors.
                if (!ModelState.IsValid)
                {
                    return BadRequest(ModelState);
                }

                // Set thông tin người thực hiện chức năng
                model.UpdatedBy = curUser.UserId;
                model.UpdatedByUserName = curUser.UserName;

                // Gọi service để export
                var result = await _orderService.ExportOrdersAsync(model);

                // Only a SUCCESS result yields 200; any other Result value is sent back with 400
                // and the same result body.
                if (result.Result == Result.SUCCESS)
                {
                    // Tạo URL để download file
                    if (string.IsNullOrEmpty(result.DownloadUrl) && !string.IsNullOrEmpty(result.FilePath))
                    {
                        // Only the file name is kept, so the link resolves only if the export was
                        // written into the folder that DownloadFile reads. For example, FilePath
                        // "…/exports/orders/a.xlsx" gives "/api/Order/Download/a.xlsx".
                        var fileName = Path.GetFileName(result.FilePath);
                        result.DownloadUrl = $"/api/Order/Download/{fileName}";
                    }

                    return Ok(result);
                }
                else
                {
                    return BadRequest(result);
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a 500 whose body is an ERROR result carrying the exception
                // message.
                return StatusCode(500, new OrderExcelExportResult
                {
                    Result = Result.ERROR,
                    Message = $"Lỗi hệ thống: {ex.Message}"
                });
            }
        }

        [HttpGet("Download/{fileName}")]
        [Authorize]
        public async Task<IActionResult> DownloadFile(string fileName)
        {
            try
            {
                // The folder is resolved from the process's current directory, so the working
                // directory decides where files are looked up.
                var exportFolder = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "exports", "orders"));
                var filePath = Path.GetFullPath(Path.Combine(exportFolder, fileName));
                // The trailing separator matters: without it, a folder "…/orders" would also match
                // a path under "…/orders2".
                var folderPrefix = exportFolder.EndsWith(Path.DirectorySeparatorChar) ? exportFolder : exportFolder + Path.DirectorySeparatorChar;

                // GetFullPath collapses segments such as "..", so a name resolving outside the
                // export folder fails this prefix test. Such a name, like a missing file, gets
                // 404.
                if (!filePath.StartsWith(folderPrefix, StringComparison.Ordinal) || !System.IO.File.Exists(filePath))
                {
                    return NotFound("File không tồn tại");
                }

                var fileBytes = await System.IO.File.ReadAllBytesAsync(filePath);
                // The content type is fixed to xlsx whatever the file's extension.
                var contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

                return File(fileBytes, contentType, fileName);
            }
            catch (Exception ex)
            {
                // Read failures become a 500 with the exception message as plain text.
                return StatusCode(500, $"Lỗi khi download file: {ex.Message}");
            }
        }

        [HttpPost("PrepareOrderListFilter")]
        [Authorize(Roles = "Order.Search")]
        public async Task<IActionResult> PrepareOrderListFilter([FromBody] OrderListFilter filter)
        {
            // The filter goes straight to the service without any current-user information, unlike
            // the other Order.Search actions.
            var result = await _orderService.PrepareOrderListFilterAsync(filter);

            return Ok(result);
        }


    }


}
