using System.Collections.Generic;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    /// <summary>
    /// Bảng tiêu chí self-score thang 100 điểm: ngưỡng viết lại, ngưỡng duyệt và điểm tối đa từng mục.
    /// </summary>
    public static class SelfScoreSections
    {
        /// <summary>
        /// Scores below 70 are treated as needing a rewrite.
        /// </summary>
        public const int RewriteThreshold = 70;
        /// <summary>
        /// Same value as PublishPreconditionChecker.MinSelfScore; changing one without the other
        /// makes the two thresholds disagree.
        /// </summary>
        public const int ApproveThreshold = 80;
        /// <summary>
        /// Count of reviewer to-do items.
        /// </summary>
        public const int ReviewerTodoCount = 3;

        /// <summary>Điểm tối đa mỗi mục; tổng các mục là 100.</summary>
        public static readonly IReadOnlyDictionary<string, int> MaxByKey = new Dictionary<string, int>
        {
            ["A_facts"] = 35,
            ["B_operations"] = 20,
            ["C_structure"] = 15,
            ["D_conversion"] = 15,
            ["E_seo"] = 10,
            ["F_language"] = 5
        };
    }
}
