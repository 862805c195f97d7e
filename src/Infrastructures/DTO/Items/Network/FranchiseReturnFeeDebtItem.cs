/*
 * Carries one return-fee debt row to the caller, flattened with the names of its agency, customer
 * and reconciliation slip, which ToItemsAsync fills from separate batched lookups. Status is never
 * null here, because a stored null debt status is shown as Open.
 */
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

/// <summary>Một khoản nợ cước trả hàng hậu thu trên sổ riêng - hiển thị ở tab Đơn nợ cước.</summary>
public class FranchiseReturnFeeDebtItem
{
    public long EntryId { get; set; }
    public int AgencyId { get; set; }
    public string? AgencyName { get; set; }
    public int? OrderId { get; set; }
    public string? OrderCode { get; set; }
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public decimal Amount { get; set; }

    public FranchiseReturnFeeDebtStatus Status { get; set; }
    public string StatusName { get; set; } = null!;
    public DateTimeOffset EventAt { get; set; }
    public string Basis { get; set; } = null!;

    /// <summary>Phiếu đối soát đã đưa khoản nợ này vào.</summary>
    public int? SlipId { get; set; }
    public string? SlipCode { get; set; }
    public int? OffsetOrderId { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
    public string? ClosedByUserName { get; set; }
    public string? Note { get; set; }
}
