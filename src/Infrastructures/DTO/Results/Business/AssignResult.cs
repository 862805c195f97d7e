using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Business
{
    /// <summary>
    /// Kết quả gán shipper cho 1 hoặc nhiều đơn.
    /// Trả <see cref="BaseResult.Result"/> = Warning khi có đơn bị chặn (wouldBlock &amp;&amp; !force) để FE hiển thị dialog
    /// liệt kê đơn hụt + số dư + thiếu tiền, KHÔNG phải ném applicationException.
    /// </summary>
    public class AssignResult : BaseResult
    {
        /// <summary>
        /// Holds one entry per requested order, including blocked ones, so the dialog can list them
        /// all.
        /// </summary>
        public List<AssignOrderResult> Orders { get; set; } = new();
        public List<string>? UpdateMessages { get; set; }
        public int UpdateSucceeded { get; set; }
    }

    /// <summary>
    /// Per-order outcome; Required, Available and Missing describe the balance check behind
    /// WouldBlock.
    /// </summary>
    public class AssignOrderResult
    {
        public int OrderId { get; set; }
        public string? OrderCode { get; set; }
        public bool Ok { get; set; }
        /// <summary>
        /// True when the balance check would stop the assignment unless it is forced.
        /// </summary>
        public bool WouldBlock { get; set; }
        public decimal Required { get; set; }
        public decimal Available { get; set; }
        /// <summary>
        /// Shortfall shown in the dialog, e.g. Required 500,000 with Available 300,000 gives
        /// 200,000.
        /// </summary>
        public decimal Missing { get; set; }
        public string? Reason { get; set; }
    }
}
