/*
 * Summarises a customer reconciliation slip for display: the customer, type and status, COD, fee
 * and final totals, the users and times for creation, approval and completion, payment proof, the
 * customer's bank account and the tax invoice state. Several read-only properties turn stored
 * values into display text each time they are read, so changing Type, Status, FinalAmount, the
 * bank fields or TaxInvoiceStatus updates those labels with no extra step.
 */
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finance
{
    public class CustomerReconciliationSlipItem : BaseItem<int>
    {
        public string Code { get; set; } = string.Empty;
        public int CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public string CustomerPhone { get; set; } = string.Empty;
        public CustomerReconciliationSlipType Type { get; set; }
        /// <summary>
        /// Computed on every read from Type through EnumHelper.GetDescription; it has no setter and
        /// is never stored.
        /// </summary>
        public string TypeName => EnumHelper.GetDescription(Type);
        public CustomerReconciliationSlipStatus Status { get; set; }
        public string StatusName => EnumHelper.GetDescription(Status);
        public decimal TotalCodAmount { get; set; }
        public decimal TotalFeeAmount { get; set; }
        public decimal FinalAmount { get; set; }
        public decimal ReturnFeeDebtOffsetAmount { get; set; }
        public string FinalAmountFormatted => CurrencyHelper.FormatCurrency(FinalAmount);
        public int OrderCount { get; set; }
        public DateTimeOffset CreatedTime { get; set; }
        public string CreatedByUserName { get; set; } = string.Empty;
        public DateTimeOffset? ApprovedTime { get; set; }
        public string ApprovedByUsername { get; set; } = string.Empty;
        public DateTimeOffset? CompletedTime { get; set; }
        public string CompletedByUsername { get; set; } = string.Empty;
        public string InternalNote { get; set; } = string.Empty;
        public string PaymentMethod { get; set; } = string.Empty;
        public string TransactionCode { get; set; } = string.Empty;
        public string ProofImageUrl { get; set; } = string.Empty;
        public int? CustomerBankAccountId { get; set; }
        public string? BankAccountNumber { get; set; }
        public string? BankAccountHolderName { get; set; }
        public string? BankCode { get; set; }
        public string? BankName { get; set; }
        public string? BankBranchName { get; set; }
        public string? BankBranchAddress { get; set; }


        /// <summary>
        /// Returns null when BankAccountNumber is null or empty; otherwise it joins holder, number
        /// and bank name, so holder A, number 123 and a null BankName give "A - 123 ()", because a
        /// null value in string interpolation prints as nothing.
        /// </summary>
        public string? BankAccountDisplay => string.IsNullOrEmpty(BankAccountNumber)
            ? null
            : $"{BankAccountHolderName} - {BankAccountNumber} ({BankName})";

        public bool HasTaxInvoice { get; set; }
        public TaxInvoiceStatus? TaxInvoiceStatus { get; set; }
        /// <summary>
        /// Null when no tax invoice status is set; the separate HasTaxInvoice flag is not checked
        /// here.
        /// </summary>
        public string? TaxInvoiceStatusName => TaxInvoiceStatus.HasValue
            ? EnumHelper.GetDescription(TaxInvoiceStatus.Value)
            : null;
    }
}
