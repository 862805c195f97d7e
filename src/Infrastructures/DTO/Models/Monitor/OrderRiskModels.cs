using Lada.Framework.Data.Enums;
using OrderFinEnum = Lada.Framework.Data.Enums.OrderFinEnum;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Monitor;

/// <summary>
/// Tham số tìm kiếm đơn hàng thuộc Risk Alert 2.1:
/// còn phí chưa bị hoàn/hủy/chưa agency xác nhận mặc dù order đã shipped.
/// </summary>
public class OrderRiskSearchParam
{
    /// <summary>
    /// Optional date range; either end may be null.
    /// </summary>
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    /// <summary>
    /// Paging starts at 1 with 50 rows per page by default.
    /// </summary>
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}

/// <summary>Kết quả trả về cho trang Monitor/Orders</summary>
public class OrderRiskResult
{
    /// <summary>
    /// TotalPages follows from TotalRecords and PageSize, e.g. 101 records at 50 per page give 3
    /// pages.
    /// </summary>
    public int TotalRecords { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
    public int TotalPages { get; set; }

    /// <summary>Danh sách order hiển thị trên page</summary>
    public List<OrderRiskItem> Orders { get; set; } = [];

    /// <summary>Thông tin vụ (giống pattern SearchOrderFinSummaryWithRisk)</summary>
    public RiskInfo RiskInfo { get; set; } = new();
}

/// <summary>
/// One order still holding unpaid fees after shipping.
/// </summary>
public class OrderRiskItem
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public DateTimeOffset CreatedTime { get; set; }
    public int CustomerId { get; set; }
    public OrderFinEnum.PayFeeType PayFeeType { get; set; }
    public OrderStatus Status { get; set; }
    public OrderPhysicalStatus PhysicalStatus { get; set; }

    // Số tiền lane — giúp auditor thấy số phí chưa thu trực tiếp
    public decimal SourceFee { get; set; }
    /// <summary>
    /// TotalFee is the sum shown for both lanes, e.g. SourceFee 30000 and DestFee 20000 give 50000.
    /// </summary>
    public decimal DestFee { get; set; }
    public decimal TotalFee { get; set; }

    // Thông tin cashier đã confirm / nhận phiếu (nullable khi không qua custom_user)
    public int? SourceFeeCashierId { get; set; }
    public string? SourceFeeCashierUsername { get; set; }
    /// <summary>
    /// Stage of the source-lane fee, shown next to the cashier who handled it.
    /// </summary>
    public OrderFinEnum.OrderFeeStage SourceFeeStage { get; set; }
    public int? DestFeeCashierId { get; set; }
    public string? DestFeeCashierUsername { get; set; }
    public OrderFinEnum.OrderFeeStage DestFeeStage { get; set; }
    /// <summary>
    /// Contact fields are nullable and may be empty for orders without that data.
    /// </summary>
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? SenderName { get; set; }
    public string? SenderPhone { get; set; }
    public string? SenderAddress { get; set; }
    public string? ReceiverName { get; set; }
    public string? ReceiverPhone { get; set; }
    public string? ReceiverAddress { get; set; }
}
/// <summary>
/// Descriptive card shown with the risk list and overview.
/// </summary>
public class RiskInfo
{
    /// <summary>Tên pattern, hiển thị ở thẻ thông tin vụ</summary>
    public string Code { get; set; } = string.Empty;

    /// <summary>Tiêu đề / loại vụ</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Mô tả ngắn — hiển thị trong card info</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>"danger" | "warning" | "info"</summary>
    public string Severity { get; set; } = string.Empty;

    /// <summary>Hướng dẫn xử lý cho auditor</summary>
    public string Solution { get; set; } = string.Empty;
}

/// <summary>Row agency overview cho BackOffice (không cần FromDate/ToDate)</summary>
public class OrderRiskOverview
{
    /// <summary>
    /// Totals across all matching orders, not just one page.
    /// </summary>
    public int TotalOrders { get; set; }
    public decimal TotalSourceFee { get; set; }
    public decimal TotalDestFee { get; set; }
    public decimal TotalFee { get; set; }
    public RiskInfo RiskInfo { get; set; } = new();
}
