/*
 * Provides search over stored VAT invoices, a manual sync that pulls invoices from an external API
 * for a date range, and a report of the last sync run. Search goes to IVatInvoiceService, while
 * sync and last-sync info go to IVatInvoiceSyncService. No action here resolves the current user.
 */
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Finance
{
    /// <summary>
    /// Search and GetLastSyncInfo share the VatInvoice.Search role; only SyncManual needs
    /// VatInvoice.Sync.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class VatInvoiceController : ControllerBase
    {
        private readonly IVatInvoiceService _vatInvoiceService;
        private readonly IVatInvoiceSyncService _vatInvoiceSyncService;

        public VatInvoiceController(
            IVatInvoiceService vatInvoiceService,
            IVatInvoiceSyncService vatInvoiceSyncService)
        {
            _vatInvoiceService = vatInvoiceService;
            _vatInvoiceSyncService = vatInvoiceSyncService;
        }

        /// <summary>
        /// Tìm kiếm hóa đơn GTGT
        /// </summary>
        [HttpPost("Search")]
        [Authorize(Roles = "VatInvoice.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            // There is no try/catch here, so service exceptions go to the framework's error
            // handling.
            var result = await _vatInvoiceService.Search(param);
            return Ok(result);
        }

        /// <summary>
        /// Đồng bộ hóa đơn thủ công theo khoảng thời gian
        /// </summary>
        [HttpPost("SyncManual")]
        [Authorize(Roles = "VatInvoice.Sync")]
        public async Task<IActionResult> SyncManual([FromBody] DateRangeRequest request)
        {
            // DateTimeOffset compares instants, so equal values pass the check, and the same
            // moment written with different offsets also counts as equal.
            if (request.FromDate > request.ToDate)
            {
                return BadRequest(new BaseResult
                {
                    Result = Result.Fail,
                    Message = "Ngày bắt đầu phải nhỏ hơn hoặc bằng ngày kết thúc"
                });
            }

            // Mặc định là đơn vào (1) nếu không chỉ định
            var invoiceDirection = request.InvoiceDirection ?? 1;

            // If the direction is null, 1 is sent; 2 is passed through as 2. Any other number is
            // forwarded without a check.
            var result = await _vatInvoiceSyncService.SyncInvoicesFromAPI(
                request.FromDate!, 
                request.ToDate!, 
                invoiceDirection: invoiceDirection
            );
            return Ok(result);
        }

        /// <summary>
        /// Lấy thông tin đồng bộ lần cuối
        /// </summary>
        [HttpGet("GetLastSyncInfo")]
        [Authorize(Roles = "VatInvoice.Search")]
        public async Task<IActionResult> GetLastSyncInfo()
        {
            var result = await _vatInvoiceSyncService.GetLastSyncInfo();
            return Ok(result);
        }

        /// <summary>
        /// Request model cho khoảng thời gian
        /// </summary>
        public class DateRangeRequest
        {
            /// <summary>
            /// Both dates are non-nullable, so a JSON body that omits them leaves each at the
            /// default value. Two omitted dates are equal and pass the range check.
            /// </summary>
            public DateTimeOffset FromDate { get; set; }
            public DateTimeOffset ToDate { get; set; }
            
            /// <summary>
            /// Hướng hóa đơn: 1 = Hóa đơn đầu vào, 2 = Hóa đơn đầu ra
            /// </summary>
            public int? InvoiceDirection { get; set; }
        }
    }
}
