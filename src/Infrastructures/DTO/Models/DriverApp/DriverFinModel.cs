using Soldevel.BackEnd.Infrastructures.DTO.Items.DriverApp;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;

/// <summary>
/// The driver's money summary. TotalAmount is computed, e.g. 20,000 + 15,000 + 300,000 = 335,000.
/// </summary>
public class DriverFinModel
{
    // Tổng cước gửi (người gửi trả tại bưu cục)
    public decimal TotalSourceFee { get; set; }

    // Tổng cước nhận (người nhận trả tại bưu cục)
    public decimal TotalDestFee { get; set; }

    // Tổng tiền thu hộ (COD / Collect)
    public decimal TotalCollectAmount { get; set; }

    // Tổng số tiền: cước gửi + cước nhận + thu hộ
    public decimal TotalAmount => TotalSourceFee + TotalDestFee + TotalCollectAmount;

    // Danh sách các đơn đã giao xong (gần nhất)
    public List<DriverFinOrderItem> RecentOrders { get; set; } = [];

    // Số dư tạm — số tiền Driver đã thu nhưng chưa chuyển khoản
    public decimal WalletHeldAmount { get; set; }

    // Số đơn hàng đang hold
    public int WalletHeldOrderCount { get; set; }

    // Driver có phiếu nộp tiền đang chờ không
    public bool HasPendingSlip { get; set; }

    // Thông tin phiếu đang có
    public DriverTransferSlipSummary? PendingSlip { get; set; }
}

/// <summary>
/// One finished order in the summary; TotalAmount is computed from the three parts in the same way.
/// </summary>
public class DriverFinOrderModel
{
    public int OrderId { get; set; }
    public string OrderCode { get; set; } = string.Empty;
    public decimal SourceFee { get; set; }
    public decimal DestFee { get; set; }
    public decimal CollectAmount { get; set; }
    public decimal TotalAmount => SourceFee + DestFee + CollectAmount;
    public DateTime CreatedDate { get; set; }
    public string Note { get; set; } = string.Empty;
}
