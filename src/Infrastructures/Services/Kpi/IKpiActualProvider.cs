using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    /// <summary>
    /// Bộ tính giá trị THỰC TẾ cho một chỉ tiêu KPI cụ thể (plugin).
    /// <para>
    /// Đây là SPI (Service Provider Interface) nội bộ của module KPI — KHÁC <c>IKpiMetric</c>
    /// (catalog chỉ số đưa vào Chấm điểm KPI, có thể lấy từ cơ sở tri thức). Tách bạch 2 thứ:
    /// <list type="bullet">
    ///   <item><description><c>IKpiMetric</c> = "đếm cái gì" (phục vụ scoring, đọc catalog KpiMetric).</description></item>
    ///   <item><description><c>IKpiActualProvider</c> = "lấy số thực tế của chỉ tiêu này bằng cách nào" (phục vụ nhập liệu
    ///     tự động / tổng hợp KpiPerformance), đăng ký theo <see cref="Code"/> = <c>KpiTarget.ProviderCode</c>.</description></item>
    /// </list>
    /// Thêm chỉ tiêu có gợi ý tính tự động = thêm 1 implementation + đăng ký DI, không sửa code cũ.
    /// </para>
    /// </summary>
    public interface IKpiActualProvider
    {
        /// <summary>
        /// Mã định danh plugin. Khớp <c>KpiTarget.ProviderCode</c> (không phân biệt hoa/thường).
        /// </summary>
        string Code { get; }

        /// <summary>
        /// Loại đơn vị đánh giá mà chỉ tiêu bind vào.
        /// </summary>
        KpiSubjectKind AppliesTo { get; }

        /// <summary>
        /// Thực tế trong CỬA SỔ (<paramref name="context"/>) tính hoàn toàn từ các log/nguồn số liệu thô nhập bằng tay.
        /// <para><b>KHÔNG</b> đọc bảng tổng hợp KpiPerformance (không self-reference / lặp để tính toán); và chỉ tính trong đúng cửa sổ KpiCycle được truyền vào.</para>
        /// </summary>
        Task<KpiActualResult> GetActualAsync(KpiActualContext context);
        
        /// <summary>
        /// Thể hiện giá trị TỨC THỜI tại thời điểm, không tích luỹ theo kỳ (ví dụ: SoCapHienTai, Gauge, thời hạn hiệu lực).
        /// Khi <c>true</c> thì giá trị lưu xuống bảng tính điểm BẮT BUỘC phải lấy giá trị CUỐI (Latest) của kỳ,
        /// không cho phép SUM giá trị của nhiều cycle.
        /// </summary>
        public bool IsPointInTime => false;

        /// <summary>
        /// Giá trị là TỶ LỆ %, không cộng dồn được (ví dụ: ChuyenDoi, ActiveRate, TiLeRot...).
        /// Khi <c>true</c>, global aggregator BẮT BUỘC ghi đè aggregation xuống <c>KpiAggregation.AVG</c> (hoặc
        /// dùng Numerator + Denominator khi có).
        /// </summary>
        public bool IsRatio => false;
    }

    /// <summary>
    /// Ngữ cảnh tính: nhóm đánh giá nào, kỳ KPI nào (cửa sổ thời gian
    /// từ <c>IKpiService.GetCycleWindowAsync</c>) và (tuỳ chọn) danh sách đại lý con khi chỉ tiêu của cấp đại lý cha
    /// cần gộp số liệu cả nhánh.
    /// </summary>
    public class KpiActualContext
    {
        /// <summary>
        /// Kind of unit being evaluated; SubjectId is read against this kind.
        /// </summary>
        public KpiSubjectKind SubjectKind { get; set; }

        /// <summary>ID Agency (KpiSubjectKind.Agency) hoặc Employee (KpiSubjectKind.Employee, dự phòng).</summary>
        public int SubjectId { get; set; }

        /// <summary>
        /// Both bounds are inclusive; ForMonth sets ToDate to one tick before the next month so
        /// comparisons can use &lt;= without double-counting the boundary instant.
        /// </summary>
        public DateTimeOffset FromDate { get; set; }
        public DateTimeOffset ToDate { get; set; }

        /// <summary>Dựng ngữ cảnh cho một kỳ THÁNG (múi giờ UTC+7).</summary>
        public static KpiActualContext ForMonth(KpiSubjectKind subjectKind, int subjectId, int year, int month)
        {
            // The month starts at local midnight on day 1 at offset +07:00, e.g. March 2025 starts
            // at 2025-03-01 00:00 +07:00, which is 2025-02-28 17:00 UTC.
            var from = new DateTimeOffset(new DateTime(year, month, 1), TimeSpan.FromHours(7));
            // AddMonths on the first of the month always lands on the first of the next month,
            // including December rolling over to January of the next year.
            var toExclusive = from.AddMonths(1);
            return new KpiActualContext
            {
                SubjectKind = subjectKind,
                SubjectId = subjectId,
                FromDate = from,
                ToDate = toExclusive.AddTicks(-1),
            };
        }

        /// <summary>
        /// Danh sách đại lý con dùng khi cần gộp số liệu cả nhánh; mặc định rỗng.
        /// </summary>
        public IReadOnlyList<int> ChildAgencyIds { get; set; } = Array.Empty<int>();
    }

    /// <summary>
    /// Kết quả tính thực tế của một chỉ tiêu trong cửa sổ kỳ.
    /// </summary>
    public class KpiActualResult
    {
        /// <summary>Giá trị thực tế (cùng đơn vị tính với <c>KpiTarget.TargetValue</c> để so sánh).</summary>
        public decimal Value { get; set; }

        /// <summary>Chi tiết tuỳ chọn (JSON) để ghi kèm vào <c>KpiPerformance.DetailJson</c> (nhật ký nguồn tính).</summary>
        public string? DetailJson { get; set; }
        
        /// <summary>
        /// TỬ SỐ của chỉ tiêu tỷ lệ, để các bộ aggregator toàn cục tính được trung bình có trọng số.
        /// </summary>
        public decimal? Numerator { get; set; }

        /// <summary>
        /// MẪU SỐ của chỉ tiêu tỷ lệ, để các bộ aggregator toàn cục tính được trung bình có trọng số.
        /// </summary>
        public decimal? Denominator { get; set; }

        /// <summary>
        /// For summable values; Numerator and Denominator stay null, so aggregators cannot weight
        /// this result.
        /// </summary>
        public static KpiActualResult From(decimal value, string? detailJson = null) =>
            new() { Value = value, DetailJson = detailJson };

        /// <summary>
        /// Helper cho chỉ tiêu tỷ lệ. Trả về Value = numerator / denominator (0 khi mẫu số bằng 0)
        /// kèm Numerator, Denominator.
        /// </summary>
        public static KpiActualResult FromRatio(decimal numerator, decimal denominator, string? detailJson = null) =>
            new() { Value = denominator == 0 ? 0 : numerator / denominator, Numerator = numerator, Denominator = denominator, DetailJson = detailJson };
    }
}
