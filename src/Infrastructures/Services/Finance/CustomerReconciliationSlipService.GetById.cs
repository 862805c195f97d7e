/*
 * Builds the detail view of one customer reconciliation slip for a given user. It loads the slip
 * with its customer, details, logs and media, and throws if the slip is missing or the user is
 * neither its creator nor passes the customer access check. It then derives approve, reject and
 * complete flags from the user's role names and the slip's type and status. It maps the slip,
 * details and logs into DTOs, adding return-fee debts only when the offset amount is nonzero and
 * the customer's bank accounts only for payouts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Lada.Framework.Data.Domains.Finance;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    public partial class CustomerReconciliationSlipService : ICustomerReconciliationSlipService
    {
        #region Get by id
        /// <summary>
        /// Returns the mapped slip with per-user action flags, and throws a plain Exception both
        /// when no slip has this id and when the user lacks access.
        /// </summary>
        public async Task<CustomerReconciliationSlipResult> GetSlipByIdAsync(int id, int userId)
        {
            // All four navigations are loaded in this single query because the mapping below reads
            // Customer, Details and Logs directly from the entity. FirstOrDefaultAsync yields null
            // rather than throwing when the id is unknown.
            var slip = await _slipRepository.Query()
                .Include(x => x.Customer)
                .Include(x => x.Details)
                .Include(x => x.Logs)
                .Include(x => x.Media)
                .FirstOrDefaultAsync(x => x.Id == id);

            // This null check must come before any access or permission work, because every later
            // step dereferences the slip.
            if (slip == null)
            {
                throw new Exception("Phiếu không tồn tại");
            }

            // GetRolesAsync returns plain role names, and permission names such as the View,
            // Approve, Reject and Complete strings are checked in the same list. Every match
            // ignores case, so "accountant" counts as Accountant.
            var roles = await _userService.GetRolesAsync(userId);
            // Founder and Accountant each grant all three actions on both slip types, whatever
            // permission strings are present.
            var isFounder = roles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
            var isAccountant = roles.Any(r => r.Equals("Accountant", StringComparison.OrdinalIgnoreCase));
            var hasViewPermission = roles.Any(r => r.Equals("CustomerReconciliationSlip.View", StringComparison.OrdinalIgnoreCase));
            var hasApprovePermission = roles.Any(r => r.Equals("CustomerReconciliationSlip.Approve", StringComparison.OrdinalIgnoreCase));
            var hasRejectPermission = roles.Any(r => r.Equals("CustomerReconciliationSlip.Reject", StringComparison.OrdinalIgnoreCase));
            var hasCompletePermission = roles.Any(r => r.Equals("CustomerReconciliationSlip.Complete", StringComparison.OrdinalIgnoreCase));

            // Creators always get access and can always reject, whatever their roles are.
            var isCreator = slip.CreatedBy == userId;
            // The || short-circuits, so CoQuyenTruyCapKhachHangAsync runs only for users who did
            // not create the slip. It receives the customer's manager id, the customer id and the
            // user id.
            var hasAccess = isCreator || await CoQuyenTruyCapKhachHangAsync(slip.Customer.ManagerId, slip.CustomerId, userId);

            if (!hasAccess)
            {
                throw new Exception("Bạn không có quyền xem phiếu này");
            }

            // Compute permissions for the current user
            var canApprove = false;
            // These flags stay false for any slip type other than Collection or Payout, so such a
            // slip never offers any action.
            var canReject = false;
            var canComplete = false;

            if (slip.Type == CustomerReconciliationSlipType.Collection)
            {
                // Collection: no approval step, completed directly from pending
                canReject = isCreator || isFounder || isAccountant || hasRejectPermission;
                // canApprove is never set on this branch, so CanApprove is always false for
                // collection slips.
                canComplete = isFounder || isAccountant || hasCompletePermission;
            }
            else if (slip.Type == CustomerReconciliationSlipType.Payout)
            {
                // Payout: 2-step flow APPROVED -> COMPLETED with explicit proof step
                canApprove = isFounder || isAccountant || hasApprovePermission;
                // Example: a pending payout viewed by its creator with no roles gives canReject
                // true and both other flags false. The result then has CanReject true, because
                // Pending is neither Completed nor Rejected.
                canReject = isCreator || isFounder || isAccountant || hasRejectPermission;
                canComplete = isFounder || isAccountant || hasCompletePermission;
            }

            // When ProofImageUrl is null or empty it becomes "" without any resolver call. A null
            // CreatedTime on the slip or on a log falls back to its type's default. Logs are
            // ordered newest first, while details keep the order in which they were loaded. The
            // role flags computed above are combined here with the slip's current status.
            var result = new CustomerReconciliationSlipResult
            {
                Slip = new CustomerReconciliationSlipItem
                {
                    Id = slip.Id,
                    Code = slip.Code,
                    CustomerId = slip.CustomerId,
                    CustomerName = slip.Customer.FullName,
                    CustomerPhone = slip.Customer.PhoneNumber,
                    Type = slip.Type,
                    Status = slip.Status,
                    TotalCodAmount = slip.TotalCodAmount,
                    TotalFeeAmount = slip.TotalFeeAmount,
                    FinalAmount = slip.FinalAmount,
                    OrderCount = slip.OrderCount,
                    CreatedByUserName = slip.CreatedByUserName,
                    CreatedTime = slip.CreatedTime ?? default,
                    ApprovedByUsername = slip.ApprovedByUsername,
                    ApprovedTime = slip.ApprovedTime,
                    CompletedByUsername = slip.CompletedByUsername,
                    CompletedTime = slip.CompletedTime,
                    InternalNote = slip.InternalNote,
                    PaymentMethod = slip.PaymentMethod,
                    TransactionCode = slip.TransactionCode,
                    ProofImageUrl = !string.IsNullOrEmpty(slip.ProofImageUrl) ? await ResolveProofImageUrlsAsync(slip.ProofImageUrl) : "",
                    CustomerBankAccountId = slip.CustomerBankAccountId,
                    BankAccountNumber = slip.BankAccountNumber,
                    BankAccountHolderName = slip.BankAccountHolderName,
                    BankCode = slip.BankCode,
                    BankName = slip.BankName,
                    BankBranchName = slip.BankBranchName,
                    BankBranchAddress = slip.BankBranchAddress,
                    ReturnFeeDebtOffsetAmount = slip.ReturnFeeDebtOffsetAmount,
                },
                Details = slip.Details.Select(x => new CustomerReconciliationSlipDetailItem
                {
                    Id = x.Id,
                    CustomerReconciliationSlipId = x.CustomerReconciliationSlipId,
                    OrderId = x.OrderId,
                    OrderCode = x.OrderCode,
                    PartnerCode = x.PartnerCode,
                    AppliedCodAmount = x.AppliedCodAmount,
                    AppliedFeeAmount = x.AppliedFeeAmount,
                    NetAmount = x.NetAmount,
                    ReturnFeeDebtOffsetAmount = x.ReturnFeeDebtOffsetAmount,
                    DeliveredDate = x.DeliveredDate,
                    CodCollectedDate = x.CodCollectedDate,
                    ChargeWeight = x.ChargeWeight,
                    ShippingFee = x.ShippingFee,
                    DeliveryAddress = x.DeliveryAddress,
                    ReceiverName = x.ReceiverName,
                    ReceiverPhone = x.ReceiverPhone,
                    Note = x.Note
                }).ToList(),
                Logs = slip.Logs.OrderByDescending(x => x.CreatedTime).Select(x => new CustomerReconciliationLogItem
                {
                    Id = x.Id,
                    CustomerReconciliationSlipId = x.CustomerReconciliationSlipId,
                    ActorId = x.ActorId,
                    ActorUsername = x.ActorUsername,
                    ActionType = x.ActionType,
                    OldStatus = x.OldStatus,
                    NewStatus = x.NewStatus,
                    Note = x.Note,
                    CreatedTime = x.CreatedTime ?? default
                }).ToList(),
                CanApprove = canApprove && slip.Status == CustomerReconciliationSlipStatus.Pending,
                CanReject = canReject && slip.Status != CustomerReconciliationSlipStatus.Completed && slip.Status != CustomerReconciliationSlipStatus.Rejected,
                CanComplete = canComplete && ((slip.Type == CustomerReconciliationSlipType.Collection && (slip.Status == CustomerReconciliationSlipStatus.Pending || slip.Status == CustomerReconciliationSlipStatus.Approved)) ||
                                              (slip.Type == CustomerReconciliationSlipType.Payout && slip.Status == CustomerReconciliationSlipStatus.Approved)),
            };

            // Load franchise debts if populated
            if (_franchiseDebts != null && slip.ReturnFeeDebtOffsetAmount != 0m)
            {
                // _franchiseDebts is checked for null before this call because the dependency may
                // be absent. ReturnFeeDebts is assigned only when the slip actually carries a
                // nonzero offset.
                result.ReturnFeeDebts = await _franchiseDebts.ListBySlipAsync(slip.Id);
            }

            // Load customer bank accounts for Payout slip
            if (slip.Type == CustomerReconciliationSlipType.Payout)
            {
                // Soft-deleted accounts are excluded from the list. The default account sorts
                // first, and the remaining accounts follow from the highest id to the lowest.
                var bankAccounts = await _customerBankAccountRepository.Query()
                    .Where(x => x.CustomerId == slip.CustomerId && !x.IsDeleted)
                    .OrderByDescending(x => x.IsDefault)
                    .ThenByDescending(x => x.Id)
                    .Select(x => new CustomerBankAccountItem
                    {
                        Id = x.Id,
                        CustomerId = x.CustomerId,
                        AccountNumber = x.AccountNumber,
                        AccountHolderName = x.AccountHolderName,
                        BankCode = x.BankCode,
                        BankName = x.BankName,
                        BranchName = x.BranchName,
                        BranchAddress = x.BranchAddress,
                        IsDefault = x.IsDefault,
                        Note = x.Note
                    })
                    .ToListAsync();
                // For collection slips this property is never assigned, so callers should not
                // expect a list there.
                result.CustomerBankAccounts = bankAccounts;
            }

            // CanApprove is true only while Pending, CanReject while neither Completed nor
            // Rejected, and CanComplete from Pending or Approved for collections or from Approved for payouts.
            // Example: an approved payout viewed by an accountant gives CanApprove false,
            // CanReject true, CanComplete true.
            return result;
        }
        #endregion
    }
}
