/*
 * Describes one fuel card transaction keyed by a Guid, with its amounts, currency, location and
 * optional links to a statement and a refill. Its flags are turned into a single progress label.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards
{
    public class FuelCardTransactionItem : BaseItem<Guid>
    {
        public int FuelCardId { get; set; }
        public string CardNumber { get; set; } = string.Empty;
        public DateTimeOffset TransactionDate { get; set; }
        public decimal Amount { get; set; }
        public decimal RawAmount { get; set; }
        public string Currency { get; set; } = "VND";
        public string TransactionType { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public FuelCardTransactionStatus Status { get; set; }
        /// <summary>
        /// Checks the flags in a fixed order, so the later stage wins: IsPaidToBank first, then
        /// IsReconciled, then a linked FuelCardStatementId, and otherwise the not-reconciled label.
        /// For example, a transaction with both IsReconciled and IsPaidToBank set shows the paid
        /// label. The stored Status property plays no part in this label.
        /// </summary>
        public string StatusStr
        {
            get
            {
                if (IsPaidToBank) return "Đã thanh toán NH";
                if (IsReconciled) return "Đã đối soát";
                if (FuelCardStatementId.HasValue) return "Đã có sao kê";
                return "Chưa đối soát";
            }
        }
        public int? FuelCardStatementId { get; set; }
        public int? FuelRefillId { get; set; }
        public string ProcessNote { get; set; } = string.Empty;
        public bool IsReconciled { get; set; }
        public bool IsPaidToBank { get; set; }
        public DateTimeOffset? PaidToBank { get; set; }
        public bool HasRefill { get; set; }
    }
}
