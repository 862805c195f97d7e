/*
 * Short view of a driver's pending transfer slip: code, creation time, total and its Cod,
 * source-fee and destination-fee parts, order count, and the status with its name.
 */
using Lada.Framework.Data.Domains.Finance;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// A driver's pending transfer slip in short.
/// </summary>
public class DriverTransferSlipSummary
{
    public int Id { get; set; }
    public string Code { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    /// <summary>
    /// TotalAmount is its own field; nothing in this type computes it from the other totals.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public decimal TotalCodAmount { get; set; }
    public decimal TotalSourceFeeAmount { get; set; }
    public decimal TotalDestFeeAmount { get; set; }
    public int OrderCount { get; set; }
    public DriverTransferSlipStatus Status { get; set; }
    public string StatusName { get; set; }
    public string? Note { get; set; }
}
