/*
 * Driver transfer slip summary: the driver, the COD and fee totals, the approval state and the
 * permission flags, all as settable values. The detail model extends it with the order lines, and
 * its list starts empty rather than null.
 */
using Lada.Framework.Data.Domains.Finance;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

public class DriverTransferSlipItem
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public int DriverUserId { get; set; }
    public string DriverUserName { get; set; } = string.Empty;
    public string DriverFullName { get; set; } = string.Empty;
    public decimal TotalCodAmount { get; set; }
    public decimal TotalSourceFeeAmount { get; set; }
    public decimal TotalDestFeeAmount { get; set; }
    /// <summary>
    /// TotalAmount is stored separately from the three component totals and is not recomputed from
    /// them here.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public int OrderCount { get; set; }
    public DriverTransferSlipStatus Status { get; set; }
    public string Note { get; set; } = string.Empty;
    public string MediaUrl { get; set; } = string.Empty;
    public DateTimeOffset CreatedTime { get; set; }
    public string CreatedByUserName { get; set; } = string.Empty;
    /// <summary>
    /// This stays null until the slip is approved. ApprovedByUsername and RejectReason default to
    /// empty strings rather than null.
    /// </summary>
    public int? ApprovedBy { get; set; }
    public string ApprovedByUsername { get; set; } = string.Empty;
    public DateTimeOffset? ApprovedDate { get; set; }
    public string RejectReason { get; set; } = string.Empty;
    /// <summary>
    /// These are permission flags only. Nothing here checks them against Status.
    /// </summary>
    public bool CanApprove { get; set; }
    public bool CanReject { get; set; }
}

/// <summary>
/// Detailed view with list of orders
/// </summary>
public class DriverTransferSlipDetailModel : DriverTransferSlipItem
{
    /// <summary>
    /// The list is initialized empty, so a slip with no orders serializes as an empty list rather
    /// than null.
    /// </summary>
    public List<DriverTransferSlipOrderItem> Orders { get; set; } = new();
}
