using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Promotions;

namespace Soldevel.BackEnd.Infrastructures.Services.Promotions;

/// <summary>
/// Computes the discount for a code against the original shipping fee. RecordUsage stores the
/// result only after the order is confirmed, and ReverseUsage takes it back by order id when the
/// order is cancelled or deleted.
/// </summary>
public interface IPromotionValidationService
{
    /// <summary>
    /// Đánh giá mã khuyến mãi và tính số tiền giảm/ship.
    /// </summary>
    /// <param name="code">Mã khuyến mãi khách nhập.</param>
    /// <param name="customerId">ID khách hàng.</param>
    /// <param name="shippingFee">Phí ship gốc.</param>
    Task<PromotionValidationResult> ValidateAndCalculate(string? code, int customerId, decimal shippingFee);

    /// <summary>
    /// Ghi nhận lịch sử sử dụng sau khi đơn hàng được confirm thành công.
    /// </summary>
    Task<BaseResult> RecordUsage(int promotionProgramId, int? promotionCodeId, int customerId, int orderId, decimal discountAmount, decimal originalFee, decimal finalFee, string? appliedCode);

    /// <summary>
    /// Hoàn lại lịch sử sử dụng khi đơn hàng bị hủy hoặc xóa.
    /// </summary>
    Task<BaseResult> ReverseUsage(int orderId);

    /// <summary>
    /// Tìm kiếm lịch sử sử dụng mã khuyến mãi.
    /// </summary>
    Task<SmartTableResult<PromotionUsageLogItem>> GetUsageLogs(SmartTableParam param, int? promotionProgramId = null);
}
