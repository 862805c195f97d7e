using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    /// <summary>
    /// Tham số truy vấn tổng hợp một chỉ tiêu theo đối tượng và kỳ.
    /// </summary>
    public class KpiAggregationQuery
    {
        /// <summary>
        /// Together these fields identify one subject and one period; PeriodIndex is read according
        /// to PeriodType within PeriodYear.
        /// </summary>
        public KpiSubjectKind SubjectKind { get; set; }
        public int SubjectId { get; set; }
        public KpiPeriodType PeriodType { get; set; }
        public int PeriodYear { get; set; }
        public int PeriodIndex { get; set; }
    }
}
