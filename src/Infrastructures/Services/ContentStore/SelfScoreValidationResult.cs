using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    /// <summary>
    /// Kết quả kiểm self-score: tổng điểm, trạng thái bài bị buộc chuyển sang (nếu có) và lý do.
    /// </summary>
    public class SelfScoreValidationResult : ContentStoreValidationResult
    {
        public int Total { get; set; }
        /// <summary>
        /// Null means the score forces no change of status.
        /// </summary>
        public ContentArticleStatus? ForcedStatus { get; set; }
        /// <summary>
        /// Explains ForcedStatus.
        /// </summary>
        public string ForcedReason { get; set; }
    }
}
