/*
 * Records a driver's slip for handing over collected money: the driver's id and name copies,
 * status, order count, COD total, source and destination fee totals, total amount, proof media,
 * approval details and a reject reason.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Medias;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A driver's transfer of collected cash (COD and fees of a set of orders) to the company account.
/// </summary>
public class DriverTransferSlip : BaseEntityWithKey<int>
{
    public string Code { get; set; }
    public int DriverUserId { get; set; }
    public string? DriverUserName { get; set; }
    public string? DriverFullName { get; set; }
    public DriverTransferSlipStatus Status { get; set; }
    public int OrderCount { get; set; }
    public decimal TotalCodAmount { get; set; }
    public decimal TotalSourceFeeAmount { get; set; }
    public decimal TotalDestFeeAmount { get; set; }
    /// <summary>
    /// TotalAmount is stored alongside the three component totals and is not computed from them in
    /// this class.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public Guid? MediaId { get; set; }
    public string? Note { get; set; }
    public string? RejectReason { get; set; }
    public ICollection<DriverTransferSlipOrder> Orders { get; set; }
    public int? ApprovedBy { get; set; }
    public string? ApprovedByUsername { get; set; }
    public DateTimeOffset? ApprovedDate { get; set; }
    public Guid? TransactionId { get; set; }
    public Media Media { get; set; }
}
