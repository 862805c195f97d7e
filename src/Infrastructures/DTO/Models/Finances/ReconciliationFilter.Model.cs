using Lada.Framework.Data.Domains.Finance;
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// Model filter đối soát công nợ
/// </summary>
public class ReconciliationFilterModel
{
    /// <summary>
    /// Từ khóa tìm kiếm
    /// </summary>
    public string? Keyword { get; set; }

    /// <summary>
    /// ID khách hàng
    /// </summary>
    public int? CustomerId { get; set; }

    /// <summary>
    /// Trạng thái đối soát
    /// </summary>
    public ReconciliationStatus? Status { get; set; }

    /// <summary>
    /// Từ ngày tạo
    /// </summary>
    public DateTimeOffset? FromCreatedDate { get; set; }

    /// <summary>
    /// Đến ngày tạo
    /// </summary>
    public DateTimeOffset? ToCreatedDate { get; set; }

    /// <summary>
    /// Từ ngày chuyển khoản
    /// </summary>
    public DateTimeOffset? FromTransferDate { get; set; }

    /// <summary>
    /// Đến ngày chuyển khoản
    /// </summary>
    public DateTimeOffset? ToTransferDate { get; set; }

    /// <summary>
    /// Từ số tiền
    /// </summary>
    public decimal? FromAmount { get; set; }

    /// <summary>
    /// Đến số tiền
    /// </summary>
    public decimal? ToAmount { get; set; }

    /// <summary>
    /// Người tạo
    /// </summary>
    public int? CreatedBy { get; set; }

    /// <summary>
    /// Người duyệt
    /// </summary>
    public int? ApprovedBy { get; set; }

    /// <summary>
    /// Người chuyển khoản
    /// </summary>
    public int? TransferredBy { get; set; }
}
