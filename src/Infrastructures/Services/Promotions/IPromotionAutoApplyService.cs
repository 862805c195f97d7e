namespace Soldevel.BackEnd.Infrastructures.Services.Promotions
{
    /// <summary>
    /// Picks the automatic discount at order close; ties are settled in the stated order.
    /// </summary>
    public interface IPromotionAutoApplyService
    {
        /// <summary>
        /// Tìm chương trình giảm giá Auto-Apply tốt nhất tại T+0 chốt đơn.
        /// Logic Best-Deal: Giảm NHIỀU NHẤT -> Hết hạn SỚM NHẤT -> Tạo Lâu NHẤT
        /// </summary>
        /// <param name="customerId">ID của Khách hàng</param>
        /// <param name="shippingFee">Tổng phí gửi (cần để tính tự động giảm bao nhiêu % / tối đa bao tiền)</param>
        /// <returns>Kết quả AutoApplyResult chứa thông số tự động áp dụng.</returns>
        Task<AutoApplyResult> FindBestPromotion(int customerId, decimal shippingFee);
    }
}
