/*
 * Shows one fuel card assigned to a driver, with its credit limit, current debt, card status, and
 * the id and status of its handover record.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards
{
    public class DriverFuelCardItem
    {
        public int Id { get; set; }
        public string CardNumber { get; set; } = string.Empty;
        public string CardholderName { get; set; } = string.Empty;
        public string BankName { get; set; } = string.Empty;
        public string CardType { get; set; } = string.Empty;
        public decimal? CreditLimit { get; set; }
        public decimal CurrentDebt { get; set; }
        public FuelCardStatus Status { get; set; }
        /// <summary>
        /// Enum ToString gives the member name, or the number for an undefined value, unlike the
        /// description text that other items use for their labels.
        /// </summary>
        public string StatusStr => Status.ToString();
        public int HandoverId { get; set; }
        public FuelCardHandoverStatus HandoverStatus { get; set; }
        public string HandoverStatusStr => HandoverStatus.ToString();
    }
}
