using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Business
{
    /// <summary>
    /// Kết quả nhập kho trả hàng.
    /// Trả <see cref="BaseResult.Result"/> = Warning khi có đơn bị bỏ qua (COD &lt; phí + hold) để FE hiển thị
    /// dialog xác nhận bỏ qua, chỉ chấp nhận đơn hợp lệ (force = true).
    /// </summary>
    public class InboundResult : BaseResult
    {
        /// <summary>
        /// Lists every order in the inbound batch, both accepted and skipped.
        /// </summary>
        public List<InboundOrderResult> Orders { get; set; } = new();
    }

    /// <summary>
    /// Per-order outcome of a warehouse return, with official fee data where available.
    /// </summary>
    public class InboundOrderResult
    {
        public int OrderId { get; set; }
        public string? OrderCode { get; set; }
        /// <summary>Ok = nhập kho thành công; !Ok + <see cref="CodBelowFeeHold"/>=true = chờ xác nhận bỏ qua.</summary>
        public bool Ok { get; set; } = true;
        public string? Reason { get; set; }
        public decimal? OfficialFee { get; set; }
        public int? OfficialChargeWeightGram { get; set; }
        /// <summary>
        /// When set together with Ok false, the order is waiting for the user to confirm skipping
        /// it.
        /// </summary>
        public bool CodBelowFeeHold { get; set; }
    }
}
