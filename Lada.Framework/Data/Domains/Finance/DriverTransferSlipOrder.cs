/*
 * Links one order to a driver transfer slip, with a copy of the order code and the COD, source-fee
 * and destination-fee amounts that the slip carries for it.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Orders;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// One order whose money a driver transfer slip carries.
/// </summary>
public class DriverTransferSlipOrder : BaseEntityWithKey<int>
{
    public int DriverTransferSlipId { get; set; }
    public DriverTransferSlip DriverTransferSlip { get; set; }
    public int OrderId { get; set; }
    public string OrderCode { get; set; }
    public decimal CodAmount { get; set; }
    public decimal SourceFeeAmount { get; set; }
    public decimal DestFeeAmount { get; set; }
    public Order Order { get; set; }
}
