/*
 * Records a driver's fuel quota payment: the litres paid, the unit price and amount, the litre
 * balance before and after, the payment method and reference, approval data, and a status shown
 * through its enum description.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards
{
    public class FuelQuotaPaymentItem : BaseItem<int>
    {
        public int DriverId { get; set; }
        public string DriverName { get; set; } = string.Empty;
        public string DriverFullName { get; set; } = string.Empty;
        public DateTimeOffset PaymentDate { get; set; }
        public decimal PaidLiters { get; set; }
        public decimal FuelUnitPrice { get; set; }
        public decimal PaidAmount { get; set; }
        /// <summary>
        /// Both balances are stored as given, and nothing here checks that the after balance
        /// matches the before balance adjusted by PaidLiters.
        /// </summary>
        public decimal BalanceBeforeLiters { get; set; }
        public decimal BalanceAfterLiters { get; set; }
        public string PaymentMethod { get; set; } = string.Empty;
        public string PaymentReference { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public int? ApprovedByUserId { get; set; }
        public string ApprovedByUserName { get; set; } = string.Empty;
        public DateTimeOffset? ApprovedDate { get; set; }
        public FuelQuotaPaymentStatus Status { get; set; }
        public string StatusStr => EnumHelper.GetDescription(Status);
    }
}
