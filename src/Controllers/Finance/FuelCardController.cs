/*
 * Exposes authenticated HTTP endpoints under api/FuelCard for fuel cards, their statement
 * transactions and the fuel refills matched to them, handing the work to injected services and
 * holding no state of its own. Most actions follow one pattern: an optional cheap input check that
 * returns 400, a service call inside try/catch, 200 with the service result, and 500 with the
 * exception message when the service throws. Write actions resolve the caller from the request's
 * User principal through UserHelper and pass it to the service with the payload. Access is gated
 * twice: the class-level Authorize demands a signed-in user, and every action except
 * RefillNavPermissions also demands a named role.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.FuelCards;
using Soldevel.BackEnd.Infrastructures.Services.FuelCards;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
namespace Soldevel.BackEnd.Controllers.Finance
{
    /// <summary>
    /// The [controller] token resolves to FuelCard, so each relative template below is served under
    /// api/FuelCard/. ApiController also turns model binding failures into an automatic 400 before
    /// an action body runs.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class FuelCardController : ControllerBase
    {
        /// <summary>
        /// All five dependencies are constructor-injected and only read afterwards. Their lifetimes
        /// are set by the DI registration, not here. This one serves the card-level actions.
        /// </summary>
        private readonly IFuelCardService _fuelCardService;
        /// <summary>
        /// Serves the statement-row actions: imports, search, reconciliation with a refill, bank
        /// payment marking, update and deletes, all keyed by Guid.
        /// </summary>
        private readonly IFuelCardTransactionService _fuelCardTransactionService;
        /// <summary>
        /// Serves the refill actions, which use int keys, including the approve, reject and
        /// unapprove workflow.
        /// </summary>
        private readonly IFuelRefillService _fuelRefillService;
        /// <summary>
        /// Used only by ExportRefillsExcel.
        /// </summary>
        private readonly IFuelRefillExcelService _fuelRefillExcelService;
        /// <summary>
        /// Used only by RefillNavPermissions, which fetches roles by user id through it.
        /// </summary>
        private readonly IUserRoleResolver _roleResolver;
        public FuelCardController(
            IFuelCardService fuelCardService,
            IFuelCardTransactionService fuelCardTransactionService,
            IFuelRefillService fuelRefillService,
            IFuelRefillExcelService fuelRefillExcelService,
            IUserRoleResolver roleResolver)
        {
            _fuelCardService = fuelCardService;
            _fuelCardTransactionService = fuelCardTransactionService;
            _fuelRefillService = fuelRefillService;
            _fuelRefillExcelService = fuelRefillExcelService;
            _roleResolver = roleResolver;
        }

        /// <summary>
        /// Tìm kiếm thẻ xăng dầu với phân trang
        /// </summary>
        [HttpPost("Search")]
        [Authorize(Roles = "FuelCard.Search")]
        public async Task<IActionResult> Search([FromBody] Lada.Framework.DTO.SmartTable.SmartTableParam param)
        {
            try
            {
                // The SmartTableParam body is passed through unchanged. Paging, sorting and
                // filtering happen in the service, and whatever it returns is serialized as is.
                var result = await _fuelCardService.Search(param);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Any exception becomes a 500 whose plain-text body is the localized system-error
                // prefix followed by the exception message.
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        /// <summary>
        /// Lấy thông tin chi tiết thẻ xăng dầu theo ID  
        /// </summary>
        [HttpGet("GetById/{id}")]
        [Authorize(Roles = "FuelCard.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            // Zero and negative ids get 400 without a service call. For example, GetById/0 returns
            // 400 and GetById/7 goes on to the lookup.
            if (id <= 0)
            {
                return BadRequest("ID không hợp lệ");
            }

            try
            {
                var fuelCard = await _fuelCardService.GetByIdAsync(id);
                // A null result is the only path to 404. Any other value is returned with 200.
                if (fuelCard == null)
                {
                    return NotFound("Không tìm thấy thẻ xăng dầu");
                }
                return Ok(fuelCard);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        /// <summary>
        /// Guarded by the GetById role, so any caller allowed to read a card can also read its
        /// history.
        /// </summary>
        [HttpGet("{id}/History")]
        [Authorize(Roles = "FuelCard.GetById")]
        public async Task<IActionResult> GetHistory(int id)
        {
            if (id <= 0)
            {
                return BadRequest("ID không hợp lệ");
            }

            try
            {
                // Unlike GetById there is no not-found branch. Whatever the service returns for
                // the id goes straight through Ok.
                var history = await _fuelCardService.GetHistoryAsync(id);
                return Ok(history);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "FuelCard.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] FuelCardModel model)
        {
            // With ApiController the framework normally answers 400 before the action runs. This
            // branch only takes effect if that automatic filter is suppressed.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                // The caller is resolved only after validation passes and is sent with the model.
                // The route is the same for create and update, so the service decides which one
                // applies from the model.
                var currentUser = UserHelper.GetCurrentUser(User);
                var result = await _fuelCardService.CreateOrUpdateAsync(model, currentUser);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletion uses POST with the id in the path. The service result is always wrapped in 200,
        /// so a failure reported inside the result still arrives with status 200.
        /// </summary>
        [HttpPost("Delete/{id}")]
        [Authorize(Roles = "FuelCard.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            if (id <= 0)
            {
                return BadRequest("ID không hợp lệ");
            }

            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                var result = await _fuelCardService.DeleteAsync(id, currentUser);


                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the list type directly, which the framework writes with 200. There is no
        /// try/catch, so a service exception goes to the ASP.NET Core pipeline rather than becoming
        /// the 500 text used elsewhere. An absent keyword query parameter binds to the empty-string
        /// default.
        /// </summary>
        [HttpGet("SugFuelCard")]
        [Authorize(Roles = "FuelCard.GetActiveCards")]
        public async Task<List<Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards.FuelCardOptionItem>> SugFuelCard(string keyword = "")
        {
            var result = await _fuelCardService.SugFuelCard(keyword);
            return result;
        }

        /// <summary>
        /// Shares the GetActiveCards role with SugFuelCard.
        /// </summary>
        [HttpGet("GetActiveCards")]
        [Authorize(Roles = "FuelCard.GetActiveCards")]
        public async Task<IActionResult> GetActiveCards()
        {
            try
            {
                var cards = await _fuelCardService.GetActiveCardsAsync();
                return Ok(cards);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        [HttpGet("GetTotalDebt")]
        [Authorize(Roles = "FuelCard.GetTotalDebt")]
        public async Task<IActionResult> GetTotalDebt()
        {
            try
            {
                var totalDebt = await _fuelCardService.GetTotalDebtAsync();
                // The number is wrapped in an object with a single TotalDebt property. Under the
                // default web JSON settings it is written as totalDebt.
                return Ok(new { TotalDebt = totalDebt });
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        /// <summary>
        /// Bound from form data rather than JSON. It goes to the statement import of the
        /// transaction service, which is separate from the history import below. Every service
        /// result, success or not, is returned with 200.
        /// </summary>
        [HttpPost("ImportStatement")]
        [Authorize(Roles = "FuelCard.ImportStatement")]
        public async Task<IActionResult> ImportStatement([FromForm] FuelCardTransactionImportModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                var result = await _fuelCardTransactionService.ImportStatementAsync(model, currentUser);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        /// <summary>
        /// Nhập lịch sử giao dịch (không cập nhật số dư thẻ)
        /// </summary>
        [HttpPost("ImportTransactionHistory")]
        [Authorize(Roles = "FuelCard.ImportTransactionHistory")]
        public async Task<IActionResult> ImportTransactionHistory([FromForm] FuelCardTransactionHistoryImportModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                var result = await _fuelCardTransactionService.ImportTransactionHistoryAsync(model, currentUser);

                // Unlike ImportStatement, this action maps the service's own Result to the status
                // code. Success gives 200, and any other value gives 400 with the same result
                // object, so the client receives the service message either way.
                if (result.Result == Lada.Framework.DTO.Result.Success)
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
                // The 500 body uses the same import result type with Result set to Error. Callers
                // can therefore parse one shape for success, rejection and crash alike.
                return StatusCode(500, new Soldevel.BackEnd.Infrastructures.DTO.Results.FuelCards.FuelCardTransactionImportResult
                {
                    Result = Lada.Framework.DTO.Result.Error,
                    Message = $"Lỗi hệ thống: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Tìm kiếm giao dịch với phân trang
        /// </summary>
        [HttpPost("SearchTransactions")]
        [Authorize(Roles = "FuelCard.SearchTransactions")]
        public async Task<IActionResult> SearchTransactions([FromBody] Lada.Framework.DTO.SmartTable.SmartTableParam param, [FromQuery] int? fuelCardId = null)
        {
            try
            {
                // Paging comes from the body and fuelCardId from the query string. Leaving
                // fuelCardId out passes null, and 0 or negative values are forwarded without a
                // check.
                var result = await _fuelCardTransactionService.Search(param, fuelCardId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        /// <summary>
        /// Transaction ids are Guids, so there is no &lt;= 0 guard here. Guid.Empty reaches the
        /// service unchanged, and a null result gives 404.
        /// </summary>
        [HttpGet("GetTransactionById/{id}")]
        [Authorize(Roles = "FuelCard.GetTransactionById")]
        public async Task<IActionResult> GetTransactionById(Guid id)
        {
            try
            {
                var transaction = await _fuelCardTransactionService.GetByIdAsync(id);
                if (transaction == null)
                {
                    return NotFound("Không tìm thấy giao dịch");
                }
                return Ok(transaction);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        [HttpPost("ReconcileTransaction")]
        [Authorize(Roles = "FuelCard.ReconcileTransaction")]
        public async Task<IActionResult> ReconcileTransaction([FromQuery] Guid transactionId, [FromQuery] int fuelRefillId)
        {
            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                // Both keys come from the query string, not the body. A missing transactionId
                // binds to Guid.Empty and a missing fuelRefillId to 0; neither is checked here
                // before the service call.
                var result = await _fuelCardTransactionService.ReconcileWithRefillAsync(transactionId, fuelRefillId, currentUser);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        [HttpPost("MarkTransactionPaid/{id}")]
        [Authorize(Roles = "FuelCard.MarkTransactionPaid")]
        public async Task<IActionResult> MarkTransactionPaid(Guid id)
        {
            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                // The caller is passed so the service receives who marked the row. As with the
                // other writes, the result is returned with 200 whatever it reports.
                var result = await _fuelCardTransactionService.MarkAsPaidToBankAsync(id, currentUser);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        [HttpGet("GetUnreconciledTransactions")]
        [Authorize(Roles = "FuelCard.GetUnreconciledTransactions")]
        public async Task<IActionResult> GetUnreconciledTransactions([FromQuery] int fuelCardId, [FromQuery] DateTimeOffset date)
        {
            // Only the card id is validated. An absent date binds to default(DateTimeOffset), and
            // that value is passed to the service unchanged.
            if (fuelCardId <= 0)
            {
                return BadRequest("FuelCardId không hợp lệ");
            }

            try
            {
                var transactions = await _fuelCardTransactionService.GetUnreconciledTransactionsByCardAndDateAsync(fuelCardId, date);
                return Ok(transactions);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        [HttpPost("DeleteTransaction/{id}")]
        [Authorize(Roles = "FuelCard.DeleteTransaction")]
        public async Task<IActionResult> DeleteTransaction(Guid id)
        {
            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                // Uses the same role as BulkDeleteTransactions. Only the single Guid from the path
                // is sent to the service.
                var result = await _fuelCardTransactionService.DeleteAsync(id, currentUser);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        [HttpPost("BulkDeleteTransactions")]
        [Authorize(Roles = "FuelCard.DeleteTransaction")]
        public async Task<IActionResult> BulkDeleteTransactions([FromBody] List<Guid> ids)
        {
            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                // The ids come from a JSON array body. An empty list is forwarded without a check,
                // and duplicates are not removed here.
                var result = await _fuelCardTransactionService.BulkDeleteAsync(ids, currentUser);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        [HttpPost("UpdateTransaction")]
        [Authorize(Roles = "FuelCard.UpdateTransaction")]
        public async Task<IActionResult> UpdateTransaction([FromBody] FuelCardTransactionUpdateModel model)
        {
            // This action has no ModelState branch of its own. It relies on the automatic
            // ApiController 400 for binding failures.
            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                var result = await _fuelCardTransactionService.UpdateAsync(model, currentUser);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        #region Fuel Refill Management

        [HttpPost("CreateOrUpdateRefill")]
        [Authorize(Roles = "FuelCard.CreateOrUpdateRefill")]
        public async Task<IActionResult> CreateOrUpdateRefill([FromForm] FuelRefillModel model)
        {
            // Refill data is bound from form data, unlike the card CreateOrUpdate, which reads a
            // JSON body. Validation and caller resolution follow the same order as there.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                var result = await _fuelRefillService.CreateOrUpdate(model, currentUser);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        [HttpPost("SearchRefills")]
        [Authorize(Roles = "FuelCard.SearchRefills")]
        public async Task<IActionResult> SearchRefills([FromBody] Lada.Framework.DTO.SmartTable.SmartTableParam param)
        {
            try
            {
                // Refills share the card search's paging contract: the SmartTableParam body is
                // passed through unchanged.
                var result = await _fuelRefillService.Search(param);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        [HttpGet("GetRefillById/{id}")]
        [Authorize(Roles = "FuelCard.GetRefillById")]
        public async Task<IActionResult> GetRefillById(int id)
        {
            // Uses the same positive-id guard and null-to-404 mapping as GetById, applied to
            // refills.
            if (id <= 0)
            {
                return BadRequest("ID không hợp lệ");
            }

            try
            {
                var refill = await _fuelRefillService.GetByIdAsync(id);
                if (refill == null)
                {
                    return NotFound("Không tìm thấy lần đổ dầu");
                }
                return Ok(refill);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        [HttpGet("GetRefillsByTruck/{truckId}")]
        [Authorize(Roles = "FuelCard.GetRefillsByTruck")]
        public async Task<IActionResult> GetRefillsByTruck(int truckId)
        {
            // Only the truck id is checked. A truck with no refills still gets 200 with whatever
            // the service returns, never 404.
            if (truckId <= 0)
            {
                return BadRequest("ID không hợp lệ");
            }

            try
            {
                var refills = await _fuelRefillService.GetByTruckAsync(truckId);
                return Ok(refills);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        [HttpGet("GetRefillsByDriver/{driverId}")]
        [Authorize(Roles = "FuelCard.GetRefillsByDriver")]
        public async Task<IActionResult> GetRefillsByDriver(int driverId)
        {
            // Same shape as GetRefillsByTruck, keyed by driver. No not-found branch exists.
            if (driverId <= 0)
            {
                return BadRequest("ID không hợp lệ");
            }

            try
            {
                var refills = await _fuelRefillService.GetByDriverAsync(driverId);
                return Ok(refills);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        [HttpPost("DeleteRefill/{id}")]
        [Authorize(Roles = "FuelCard.DeleteRefill")]
        public async Task<IActionResult> DeleteRefill(int id)
        {
            if (id <= 0)
            {
                return BadRequest("ID không hợp lệ");
            }

            try
            {
                var currentUser = UserHelper.GetCurrentUser(User);
                // The refill delete passes the caller along like the card delete, and the result
                // is returned with 200 whatever it reports.
                var result = await _fuelRefillService.DeleteAsync(id, currentUser);

                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, $"Lỗi hệ thống: {ex.Message}");
            }
        }

        [HttpPost("ApproveRefill")]
        [Authorize(Roles = "FuelCard.ApproveRefill")]
        public async Task<IActionResult> ApproveRefill([FromBody] FuelRefillApproveModel model)
        {
            // There is no try/catch, so a service exception is handled by the ASP.NET Core
            // pipeline, not the 500 text body used elsewhere. The refill id, the matched
            // transaction id and both odometer readings are taken from the body. In the argument
            // order the caller sits between the ids and the readings.
            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _fuelRefillService.ApproveFuelRefill(model.Id, model.FuelCardTransactionId, currentUser, model.PreviousOdo, model.CurrentOdo);

            return Ok(result);
        }

        [HttpPost("RejectRefill")]
        [Authorize(Roles = "FuelCard.ApproveRefill")]
        public async Task<IActionResult> RejectRefill([FromBody] FuelRefillRejectModel model)
        {
            // Rejecting requires the ApproveRefill role, so the same callers can both approve and
            // reject. The reject reason is forwarded without a check.
            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _fuelRefillService.RejectFuelRefill(model.Id, model.RejectReason, currentUser);

            return Ok(result);
        }

        [HttpPost("UnapproveRefill/{id}")]
        [Authorize(Roles = "FuelCard.UnapproveRefill")]
        public async Task<IActionResult> UnapproveRefill(int id)
        {
            // Has the positive-id guard but, like approve and reject, no try/catch around the
            // service call.
            if (id <= 0)
            {
                return BadRequest("ID không hợp lệ");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _fuelRefillService.UnapproveFuelRefill(id, currentUser);

            return Ok(result);
        }

        [HttpGet("RefillNavPermissions")]
        public async Task<IActionResult> RefillNavPermissions()
        {
            // Carries no role of its own, so any signed-in user may call it. Roles are looked up
            // by user id through the resolver, not read from the request, and
            // FuelRefillNavPermissions.Resolve turns them into flags.
            var user = UserHelper.GetCurrentUser(User);
            var roles = await _roleResolver.GetRolesAsync(user.UserId);
            var p = Soldevel.BackEnd.Infrastructures.Services.FuelCards.FuelRefillNavPermissions.Resolve(roles);
            // The anonymous property names are written in lower camel case explicitly, so the JSON
            // keys are allowApprove, allowUnapprove, allowEdit, allowDelete and allowExport
            // whatever the serializer's naming policy.
            return Ok(new
            {
                allowApprove = p.CanApprove,
                allowUnapprove = p.CanUnapprove,
                allowEdit = p.CanEdit,
                allowDelete = p.CanDelete,
                allowExport = p.CanExport,
            });
        }

        [HttpPost("ExportRefillsExcel")]
        [Authorize(Roles = "FuelCard.ExportExcel")]
        public async Task<IActionResult> ExportRefillsExcel([FromBody] Lada.Framework.DTO.SmartTable.SmartTableParam param)
        {
            try
            {
                // The export uses the same SmartTableParam filter body as SearchRefills. The excel
                // service decides which rows go into the file.
                var result = await _fuelRefillExcelService.ExportFuelRefillsAsync(param);

                // Set download URL if file was created
                if (result.Result == Lada.Framework.DTO.Result.Success && string.IsNullOrEmpty(result.DownloadUrl) && !string.IsNullOrEmpty(result.FilePath))
                {
                    // GetFileName keeps only the last path segment. For example, FilePath
                    // exports/refills_42.xlsx gives refills_42.xlsx and the URL
                    // /api/FuelCardExcelExport/Download/refills_42.xlsx. A DownloadUrl already set
                    // by the service is left as is.
                    var fileName = System.IO.Path.GetFileName(result.FilePath);
                    result.DownloadUrl = $"/api/FuelCardExcelExport/Download/{fileName}";
                }

                // The status is chosen after the URL step. A failed export returns 400 with its
                // own message and never gets a URL added.
                if (result.Result == Lada.Framework.DTO.Result.Success)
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
                // As in the history import, the 500 body uses the export result type with Result
                // set to Error, so clients parse one shape in every outcome.
                return StatusCode(500, new Soldevel.BackEnd.Infrastructures.DTO.Results.FuelCards.FuelRefillExcelExportResult
                {
                    Result = Lada.Framework.DTO.Result.Error,
                    Message = $"Lỗi hệ thống: {ex.Message}"
                });
            }
        }

        #endregion
    }
}
