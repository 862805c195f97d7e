/*
 * Holds one order as a flat export row, pairing raw values with read-only companions that are
 * recomputed on every read. Dates become fixed-pattern text, integer weights are divided by 1000
 * into the Kg properties, and money amounts pass through FormatCurrency. The remaining fields are
 * strings the builder fills already formatted, and all of them start empty so no exported cell is
 * null.
 */
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Orders
{
    public class OperationsOrderExportItem : BaseItem<int>
    {
        public int OrderId { get; set; }
        public DateTimeOffset? OrderCreatedTime { get; set; }
        /// <summary>
        /// A null timestamp gives an empty string. Otherwise the value prints in its own stored
        /// offset with no conversion to local time, day before month and on a 24-hour clock.
        /// Because no culture is passed, each '/' becomes the current culture's date separator. The
        /// five formatted siblings below follow the same rule.
        /// </summary>
        public string OrderCreatedTimeFormatted => OrderCreatedTime?.ToString("dd/MM/yyyy HH:mm") ?? "";

        public DateTimeOffset? PickupPlanTime { get; set; }
        public string PickupPlanTimeFormatted => PickupPlanTime?.ToString("dd/MM/yyyy HH:mm") ?? "";

        public DateTimeOffset? DeployPickupTime { get; set; }
        public string DeployPickupTimeFormatted => DeployPickupTime?.ToString("dd/MM/yyyy HH:mm") ?? "";

        public DateTimeOffset? PickupTime { get; set; }
        public string PickupTimeFormatted => PickupTime?.ToString("dd/MM/yyyy HH:mm") ?? "";

        public DateTimeOffset? DeployDeliveryTime { get; set; }
        public string DeployDeliveryTimeFormatted => DeployDeliveryTime?.ToString("dd/MM/yyyy HH:mm") ?? "";

        public DateTimeOffset? DeliveryTime { get; set; }
        public string DeliveryTimeFormatted => DeliveryTime?.ToString("dd/MM/yyyy HH:mm") ?? "";

        public int TotalPackages { get; set; }
        public int TotalWeight { get; set; }
        /// <summary>
        /// The division is by the decimal literal 1000m, so fractions are kept: 2500 gives 2.5
        /// rather than the integer 2.
        /// </summary>
        public decimal TotalWeightKg => TotalWeight / 1000m;
        /// <summary>
        /// ChargeWeight is converted the same way, independently of TotalWeight; nothing here
        /// compares the two.
        /// </summary>
        public int ChargeWeight { get; set; }
        public decimal ChargeWeightKg => ChargeWeight / 1000m;
        public decimal PackageValue { get; set; }
        /// <summary>
        /// This text is computed from the decimal on each read, so assigning PackageValue is enough
        /// to change it.
        /// </summary>
        public string PackageValueFormatted => PackageValue.FormatCurrency();

        public decimal TotalFee { get; set; }
        public string TotalFeeFormatted => TotalFee.FormatCurrency();
        public decimal CollectAmount { get; set; }
        public string CollectAmountFormatted => CollectAmount.FormatCurrency();

        /// <summary>
        /// From here on each field is a pre-built string initialized to empty, so status, staff and
        /// address columns arrive as text and a missing value exports as an empty cell.
        /// </summary>
        public string OrderCode { get; set; } = string.Empty;
        public string PartnerCode { get; set; } = string.Empty;

        public string CustomerName { get; set; } = string.Empty;
        public string CustomerPhone { get; set; } = string.Empty;
        public string SaleName { get; set; } = string.Empty;
        public string SalePhone { get; set; } = string.Empty;

        public string SenderName { get; set; } = string.Empty;
        public string SenderFullAddress { get; set; } = string.Empty;
        public string SenderPhone { get; set; } = string.Empty;

        public string ReceiverName { get; set; } = string.Empty;
        public string ReceiverFullAddress { get; set; } = string.Empty;
        public string ReceiverPhone { get; set; } = string.Empty;

        public string SourceProvince { get; set; } = string.Empty;
        public string SourceDistrict { get; set; } = string.Empty;
        public string DestProvince { get; set; } = string.Empty;
        public string DestDistrict { get; set; } = string.Empty;

        public string OrderStatus { get; set; } = string.Empty;
        public string OrderPhysicalStatus { get; set; } = string.Empty;
        public string OrderDirection { get; set; } = string.Empty;
        public string RouteName { get; set; } = string.Empty;
        public string CurrentWarehouse { get; set; } = string.Empty;

        public string PickupStaff { get; set; } = string.Empty;
        public string DeliveryStaff { get; set; } = string.Empty;

        public string PackageContent { get; set; } = string.Empty;
        public string PayFeeType { get; set; } = string.Empty;
        public string CodStage { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
        public string OperationNote { get; set; } = string.Empty;

        public string Priority { get; set; } = string.Empty;
        public string SpecialService { get; set; } = string.Empty;
    }
}
