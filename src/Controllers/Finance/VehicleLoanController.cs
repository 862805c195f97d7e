/*
 * An ASP.NET Core API controller for vehicle loans. It covers search and lookup, create/update and
 * delete, the repayment schedule, installment payments, interest periods, settlement and its fees,
 * and attached documents. Each action forwards its inputs to the injected service and returns the
 * service result as 200 OK; the controller keeps no state beyond that service reference. The
 * class-level Authorize requires an authenticated caller for every action, and every
 * state-changing action also demands its own role, while reads need only authentication.
 */
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Finance
{
    /// <summary>
    /// The [controller] token resolves to the class name minus the Controller suffix, so routes sit
    /// under api/VehicleLoan.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class VehicleLoanController : ControllerBase
    {
        /// <summary>
        /// All business logic, persistence and validation live behind this service; the controller
        /// only adapts HTTP to its calls.
        /// </summary>
        private readonly IVehicleLoanService _service;

        public VehicleLoanController(IVehicleLoanService service)
        {
            _service = service;
        }

        /// <summary>
        /// POST lets the table's paging, sort and filter parameters travel in the request body. No
        /// role is required because it only reads.
        /// </summary>
        [HttpPost("Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _service.Search(param);
            return Ok(result);
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> GetById(int id)
        {
            var result = await _service.GetById(id);
            // This is the only action that turns a missing record into 404. Every other action
            // returns Ok with whatever the service gives back.
            if (result == null)
            {
                return NotFound();
            }
            return Ok(result);
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "VehicleLoan.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] VehicleLoanModel model)
        {
            // The audit fields come from the authenticated principal and overwrite any values the
            // client sent in the body. PayInstallment and the settlement actions stamp their
            // models the same way.
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            var result = await _service.CreateOrUpdate(model);
            return Ok(result);
        }

        [HttpDelete("{id}")]
        [Authorize(Roles = "VehicleLoan.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            var result = await _service.Delete(id);
            return Ok(result);
        }

        [HttpGet("{id}/Schedule")]
        public async Task<IActionResult> GetSchedule(int id)
        {
            var result = await _service.GetSchedule(id);
            return Ok(result);
        }

        [HttpPost("PayInstallment")]
        [Authorize(Roles = "VehicleLoan.PayInstallment")]
        public async Task<IActionResult> PayInstallment([FromBody] PayLoanInstallmentModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            var result = await _service.PayInstallment(model);
            return Ok(result);
        }

        [HttpPost("{id}/InterestPeriods")]
        [Authorize(Roles = "VehicleLoan.UpdateInterestPeriods")]
        public async Task<IActionResult> UpdateInterestPeriods(int id, [FromBody] List<LoanInterestPeriodModel> periods)
        {
            // The period list goes to the service unchanged. Unlike the model-based writes, no
            // user stamp is applied here because the list items are not touched.
            var result = await _service.UpdateInterestPeriods(id, periods);
            return Ok(result);
        }

        [HttpGet("{id}/InterestPeriods")]
        public async Task<IActionResult> GetInterestPeriods(int id)
        {
            var result = await _service.GetInterestPeriods(id);
            return Ok(result);
        }

        [HttpGet("{id}/Settlement")]
        public async Task<IActionResult> GetSettlement(int id)
        {
            var result = await _service.GetSettlement(id);
            return Ok(result);
        }

        [HttpPost("{id}/Settlement")]
        [Authorize(Roles = "VehicleLoan.CreateOrUpdateSettlement")]
        public async Task<IActionResult> CreateOrUpdateSettlement(int id, [FromBody] LoanSettlementModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // The route id replaces any VehicleLoanId in the body, so the URL decides which loan's
            // settlement is written even if the two disagree.
            model.VehicleLoanId = id;
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            var result = await _service.CreateOrUpdateSettlement(model);
            return Ok(result);
        }

        /// <summary>
        /// Fee approval routes carry no loan id. The target fee is identified only by fields inside
        /// PaySettlementFeeModel.
        /// </summary>
        [HttpPost("Settlement/ApproveFee")]
        [Authorize(Roles = "VehicleLoan.ApproveSettlementFee")]
        public async Task<IActionResult> ApproveSettlementFee([FromBody] PaySettlementFeeModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            var result = await _service.ApproveSettlementFee(model);
            return Ok(result);
        }

        [HttpPost("Settlement/UnapproveFee")]
        [Authorize(Roles = "VehicleLoan.UnapproveSettlementFee")]
        public async Task<IActionResult> UnapproveSettlementFee([FromBody] PaySettlementFeeModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            var result = await _service.UnapproveSettlementFee(model);
            return Ok(result);
        }

        /// <summary>
        /// The fee is addressed by its own id, independent of any loan in the route.
        /// </summary>
        [HttpDelete("Settlement/Fee/{feeId}")]
        [Authorize(Roles = "VehicleLoan.DeleteSettlementFee")]
        public async Task<IActionResult> DeleteSettlementFee(int feeId)
        {
            var result = await _service.DeleteSettlementFee(feeId);
            return Ok(result);
        }

        [HttpPost("{id}/Settlement/Complete")]
        [Authorize(Roles = "VehicleLoan.CompleteSettlement")]
        public async Task<IActionResult> CompleteSettlement(int id)
        {
            // Only the loan id is passed. Whether the settlement can be completed or cancelled is
            // decided entirely by the service.
            var result = await _service.CompleteSettlement(id);
            return Ok(result);
        }

        [HttpPost("{id}/Settlement/Cancel")]
        [Authorize(Roles = "VehicleLoan.CancelSettlement")]
        public async Task<IActionResult> CancelSettlement(int id)
        {
            var result = await _service.CancelSettlement(id);
            return Ok(result);
        }

        /// <summary>
        /// The file binds from the multipart form by parameter name. When the form omits them,
        /// documentType falls back to Other and notes to an empty string.
        /// </summary>
        [HttpPost("{id}/Documents")]
        [Authorize(Roles = "VehicleLoan.UploadDocument")]
        public async Task<IActionResult> UploadDocument(int id, IFormFile file, [FromForm] VehicleLoanDocumentType documentType = VehicleLoanDocumentType.Other, [FromForm] string notes = "")
        {
            // Both a missing file and a zero-byte file are rejected with 400 before the service is
            // called, so the service never receives an empty upload.
            if (file == null || file.Length == 0)
            {
                return BadRequest("Không có file được upload");
            }

            var result = await _service.UploadDocument(id, file, documentType, notes);
            return Ok(result);
        }

        [HttpGet("{id}/Documents")]
        public async Task<IActionResult> GetDocuments(int id)
        {
            var result = await _service.GetDocuments(id);
            return Ok(result);
        }

        /// <summary>
        /// Documents are deleted by their own id rather than through a loan-scoped route.
        /// </summary>
        [HttpDelete("Documents/{documentId}")]
        [Authorize(Roles = "VehicleLoan.DeleteDocument")]
        public async Task<IActionResult> DeleteDocument(int documentId)
        {
            var result = await _service.DeleteDocument(documentId);
            return Ok(result);
        }
    }
}
