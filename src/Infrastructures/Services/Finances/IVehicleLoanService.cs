/*
 * Declares the operations on vehicle loans: listing and editing a loan, reading its repayment
 * schedule and interest periods, paying an installment, attaching documents, and running a
 * settlement with its fees.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

public interface IVehicleLoanService
{
    Task<SmartTableResult<VehicleLoanItem>> Search(SmartTableParam param);
    Task<VehicleLoanModel?> GetById(int id);
    Task<BaseResult> CreateOrUpdate(VehicleLoanModel model);
    Task<BaseResult> Delete(int id);
    Task<List<LoanRepaymentScheduleItem>> GetSchedule(int vehicleLoanId);
    Task<BaseResult> PayInstallment(PayLoanInstallmentModel model);
    /// <summary>
    /// Takes the whole list of interest periods for one loan in a single call, next to the loan id.
    /// </summary>
    Task<BaseResult> UpdateInterestPeriods(int vehicleLoanId, List<LoanInterestPeriodModel> periods);
    Task<List<LoanInterestPeriodItem>> GetInterestPeriods(int vehicleLoanId);
    /// <summary>
    /// Each upload carries one file together with a framework document type and optional notes.
    /// </summary>
    Task<BaseResult> UploadDocument(int vehicleLoanId, IFormFile file, Lada.Framework.Data.Domains.Finance.VehicleLoanDocumentType documentType, string? notes);
    Task<List<VehicleLoanDocumentItem>> GetDocuments(int vehicleLoanId);
    Task<BaseResult> DeleteDocument(int documentId);

    /// <summary>
    /// Settlement members are keyed by loan id, except fee deletion, which takes a fee id; this
    /// lookup may return null.
    /// </summary>
    Task<LoanSettlementItem?> GetSettlement(int vehicleLoanId);
    Task<BaseResult> CreateOrUpdateSettlement(LoanSettlementModel model);
    Task<BaseResult> ApproveSettlementFee(PaySettlementFeeModel model);
    Task<BaseResult> UnapproveSettlementFee(PaySettlementFeeModel model);
    Task<BaseResult> DeleteSettlementFee(int feeId);
    Task<BaseResult> CompleteSettlement(int vehicleLoanId);
    Task<BaseResult> CancelSettlement(int vehicleLoanId);
}
