using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Lada.Framework.Data.Domains.Kpi;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    /// <summary>
    /// Kết quả quy đổi giá trị thực tế của một chỉ số thành điểm cho một lần giao chỉ tiêu.
    /// </summary>
    public class KpiScore
    {
        /// <summary>% hoàn thành chỉ tiêu, làm tròn 2 chữ số. Chỉ số nghịch: mục tiêu / thực tế * 100.</summary>
        public decimal CompletionPercent { get; set; }

        /// <summary>% hoàn thành sau khi áp dụng trần vượt chỉ tiêu (CapPercent).</summary>
        public decimal CappedCompletionPercent { get; set; }

        /// <summary>Điểm trọng số = CappedCompletionPercent * Weight / 100.</summary>
        public decimal WeightedScore { get; set; }

        /// <summary>
        /// Lý do không chấm được điểm (ví dụ chỉ tiêu giao là 0 nên không chia được). Rỗng khi chấm được bình thường.
        /// </summary>
        public string InvalidTargetReason { get; set; }
    }
}
