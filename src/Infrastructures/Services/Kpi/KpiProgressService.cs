/*
 * Builds a KPI progress report for one year/month, with one entry per subject (a person or an
 * agency). GetProgressAsync settles the period and filters assignments by the optional subject and
 * by what the caller may see. It then loads the needed metrics and closed results in bulk. For
 * each assignment it builds an item with BuildItem, resolves the actual value with
 * ResolveActualAsync and scores it through the engine. FillSubjectNamesAsync sets the names before
 * the items are grouped. The actual-value cache is created per call and shared only by that call's
 * loop.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Kpi;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    /// <summary>
    /// Đánh giá thực hiện KPI theo chủ thể cho kỳ `year`/`month`.
    /// Số thực kỳ hiện tại được tính live từ nguồn qua KpiEngineService
    /// (bảng KpiResult chỉ tồn tại sau khi chốt kỳ).
    /// </summary>
    public class KpiProgressService : IKpiProgressService
    {
        private readonly IRepository<KpiAssignment> _assignmentRepository;
        private readonly IRepository<KpiMetric> _metricRepository;
        private readonly IRepository<KpiResult> _resultRepository;
        private readonly IRepository<Agency> _agencyRepository;
        private readonly IUserRepository<User> _userRepository;
        private readonly IKpiVisibilityResolver _visibility;
        private readonly IKpiEngineService _engineService;
        private readonly ILogger<KpiProgressService> _logger;

        public KpiProgressService(
            IRepository<KpiAssignment> assignmentRepository,
            IRepository<KpiMetric> metricRepository,
            IRepository<KpiResult> resultRepository,
            IRepository<Agency> agencyRepository,
            IUserRepository<User> userRepository,
            IKpiVisibilityResolver visibility,
            IKpiEngineService engineService,
            ILogger<KpiProgressService> logger)
        {
            _assignmentRepository = assignmentRepository;
            _metricRepository = metricRepository;
            _resultRepository = resultRepository;
            _agencyRepository = agencyRepository;
            _userRepository = userRepository;
            _visibility = visibility;
            _engineService = engineService;
            _logger = logger;
        }

        public async Task<List<KpiProgressSubjectItem>> GetProgressAsync(KpiProgressQuery query, CurrentUser currentUser)
        {
            var now = DateTimeOffset.Now;
            // A PeriodYear of zero or less falls back to the current year.
            var year = query.PeriodYear > 0 ? query.PeriodYear : now.Year;
            // A month outside 1..12 falls back to the current month, for example 13 becomes
            // now.Month. This is decided apart from the year, so the year can come from the query
            // while the month comes from the clock.
            var month = query.PeriodMonth is >= 1 and <= 12 ? query.PeriodMonth : now.Month;

            var assignmentQuery = _assignmentRepository.Query()
                .Where(x => x.PeriodYear == year && x.PeriodMonth == month);

            if (query.SubjectKind.HasValue)
            {
                // The value is copied to a local so the filter captures a plain value rather than
                // the query object.
                var subjectKind = query.SubjectKind.Value;
                assignmentQuery = assignmentQuery.Where(x => x.SubjectKind == subjectKind);
            }
            // A SubjectId of zero or less is treated as no subject filter.
            if (query.SubjectId.HasValue && query.SubjectId.Value > 0)
            {
                var subjectId = query.SubjectId.Value;
                assignmentQuery = assignmentQuery.Where(x => x.SubjectId == subjectId);
            }

            // Callers who can view everything skip this block. For others, person assignments need
            // a visible user id and agency assignments need a visible agency id. Any other
            // SubjectKind is excluded. `&&` binds tighter than `||`, so each kind is paired with
            // its own id list.
            if (!await _visibility.CanViewAllAsync(currentUser.UserId))
            {
                var visibleUserIds = await _visibility.GetVisibleUserIdsAsync(currentUser.UserId);
                var visibleAgencyIds = await _visibility.GetVisibleAgencyIdsAsync(currentUser.UserId);
                assignmentQuery = assignmentQuery.Where(x =>
                    x.SubjectKind == KpiSubjectKind.Person && visibleUserIds.Contains(x.SubjectId)
                 || x.SubjectKind == KpiSubjectKind.Agency && visibleAgencyIds.Contains(x.SubjectId));
            }

            var assignments = await assignmentQuery.ToListAsync();
            // Returning early here skips the metric and result queries when there is nothing to
            // report.
            if (assignments.Count == 0)
                return new List<KpiProgressSubjectItem>();

            var metricIds = assignments.Select(x => x.MetricId).Distinct().ToList();
            var metrics = await _metricRepository.QueryAll()
                .Where(m => metricIds.Contains(m.Id))
                .ToDictionaryAsync(m => m.Id);

            // Số đã chốt của assignment đã CHỐT cũ — đọc một lượt.
            var closedAssignmentIds = assignments
                .Where(x => x.Status == KpiAssignmentStatus.Closed)
                .Select(x => x.Id)
                .ToList();
            // The result query is skipped when no assignment is closed. The dictionary is keyed by
            // AssignmentId, so it expects at most one closed result per assignment. A duplicate
            // key would make ToDictionaryAsync throw.
            var closedResults = closedAssignmentIds.Count == 0
                ? new Dictionary<int, KpiResult>()
                : await _resultRepository.Query()
                    .Where(r => closedAssignmentIds.Contains(r.AssignmentId) && r.ClosedTime != null)
                    .ToDictionaryAsync(r => r.AssignmentId);

            var results = new List<KpiProgressItem>();
            // Keyed by metric, subject kind and subject id. Several assignments of the same metric
            // to the same subject in this call share one engine call, and they also share its
            // failure note.
            var actualCache = new Dictionary<string, (decimal? ActualValue, string? Note)>();

            foreach (var assignment in assignments)
            {
                // An assignment whose metric was not loaded is left out of the report entirely.
                if (!metrics.TryGetValue(assignment.MetricId, out var metric))
                    continue;

                var item = BuildItem(assignment, metric);

                // "Nhập số thực" chỉ dành cho chỉ số nhập tay: nhập lúc chốt, không thể
                // xảy ra trước khi chốt nên không xuất hiện ở đây.
                var (actual, note) = await ResolveActualAsync(assignment, metric, year, month, actualCache, closedResults);

                item.ActualValue = actual;
                item.Note = note;

                // Scoring runs only when there is an actual value. Otherwise the completion and
                // score fields keep the defaults that KpiProgressItem gives them. Every path that
                // returns a non-null actual also returns a null note, so the `??=` always takes
                // the score's invalid-target reason here.
                if (actual != null)
                {
                    // Chốt có TỶ LỆ TRẦN: tính trần ngay từ số kỳ này để trang đánh giá
                    // hiển thị đúng số sẽ chốt — không thì trải rải phép lũy kế vỡ.
                    var score = _engineService.CalculateScore(metric, assignment, actual.Value);
                    item.CompletionPercent = score.CompletionPercent;
                    item.CappedCompletionPercent = score.CappedCompletionPercent;
                    item.WeightedScore = score.WeightedScore;
                    item.Note ??= score.InvalidTargetReason;
                }

                results.Add(item);
            }

            await FillSubjectNamesAsync(results);

            // Items are grouped per subject. All items in a group share one subject, so the first
            // name stands for the group. TotalScore is rounded to two places away from zero, for
            // example 12.345 becomes 12.35. PendingCount counts items with no actual value: manual
            // metrics, closed periods with no stored result, and source failures. Subjects whose
            // name is empty sort first.
            return results
                .GroupBy(x => new { x.SubjectKind, x.SubjectId })
                .Select(g => new KpiProgressSubjectItem
                {
                    SubjectKind = g.Key.SubjectKind,
                    SubjectId = g.Key.SubjectId,
                    SubjectName = g.First().SubjectName,
                    TotalWeight = g.Sum(x => x.Weight),
                    TotalScore = Math.Round(g.Sum(x => x.WeightedScore), 2, MidpointRounding.AwayFromZero),
                    PendingCount = g.Count(x => x.ActualValue == null),
                    Items = g.OrderBy(x => x.MetricCode).ToList()
                })
                .OrderBy(x => x.SubjectName)
                .ToList();
        }

        /// <returns>
        /// `ActualValue` null = chỉ số nhập tay chưa nhập — đây KHÔNG phải lỗi, chỉ việc
        /// của người nhập. `Note` mới là chỗ nói có phải lỗi hay không.
        /// </returns>
        private async Task<(decimal? ActualValue, string? Note)> ResolveActualAsync(
            KpiAssignment assignment,
            KpiMetric metric,
            int year,
            int month,
            Dictionary<string, (decimal? ActualValue, string? Note)> cache,
            Dictionary<int, KpiResult> closedResults)
        {
            // The closed check comes before the source-type check, so closed manual metrics are
            // also read from the stored results. A closed assignment with no stored result gets a
            // null value and a note asking an administrator to check.
            if (assignment.Status == KpiAssignmentStatus.Closed)
            {
                // Đã chốt: đọc đúng số đã chốt, KHÔNG tính lại — định nghĩa chỉ số có thể
                // đổi sau chốt cũ, tính lại sẽ khác số đã trả thưởng.
                if (closedResults.TryGetValue(assignment.Id, out var closedResult))
                    return (closedResult.ActualValue, null);

                return (null, "Kỳ đã chốt nhưng chưa tìm thấy kết quả đã chốt — báo quản trị kiểm tra lại");
            }

            // Any source type other than System is treated as manual entry, which has no value
            // before closing.
            if (metric.SourceType != KpiSourceType.System)
                return (null, "Chỉ số nhập tay — giá trị thực nhập lúc chốt kỳ");

            // The cache is consulted only after the closed and manual branches. Only live engine
            // lookups are therefore cached.
            var cacheKey = $"{metric.Id}|{assignment.SubjectKind}|{assignment.SubjectId}";
            if (cache.TryGetValue(cacheKey, out var cached))
                return cached;

            // The cache write comes after the engine call succeeds. This keeps a value out of the
            // cache if the call throws.
            try
            {
                var context = KpiActualContext.ForMonth(assignment.SubjectKind, assignment.SubjectId, year, month);
                var actualResult = await _engineService.GetActualAsync(metric, context);
                cache[cacheKey] = (actualResult.Value, null);
                return (actualResult.Value, null);
            }
            catch (Exception ex)
            {
                // Nguồn SQL lỗi/hết thời gian chờ (kế toán thiếu dữ liệu, máy chậm): bỏ
                // qua chỉ số đó cho dòng này, trả lỗi ghi rõ — không để nguyên trang lỗi.
                _logger.LogError(ex, "Theo dõi KPI kỳ {Month:00}/{Year}: chỉ số {MetricCode} của chủ thể {SubjectKind}/{SubjectId} lỗi nguồn dữ liệu", month, year, metric.Code, assignment.SubjectKind, assignment.SubjectId);
                // The failure is cached as well. Later assignments with the same key in this call
                // reuse the note without retrying the source, and the error is logged once per
                // key.
                var failure = "Chưa lấy được số của chỉ số '" + metric.Name + "' — nguồn dữ liệu đang lỗi, báo quản trị kiểm tra";
                cache[cacheKey] = (null, failure);
                return (null, failure);
            }
        }

        /// <summary>
        /// Copies assignment and metric fields only. The actual value, note and score fields are
        /// set by GetProgressAsync, and SubjectName is set later by FillSubjectNamesAsync.
        /// </summary>
        private static KpiProgressItem BuildItem(KpiAssignment assignment, KpiMetric metric)
        {
            return new KpiProgressItem
            {
                AssignmentId = assignment.Id,
                MetricId = metric.Id,
                MetricCode = metric.Code,
                MetricName = metric.Name,
                Unit = metric.Unit,
                Direction = metric.Direction,
                SourceType = metric.SourceType,
                SubjectKind = assignment.SubjectKind,
                SubjectId = assignment.SubjectId,
                PeriodYear = assignment.PeriodYear,
                PeriodMonth = assignment.PeriodMonth,
                TargetValue = assignment.TargetValue,
                Weight = assignment.Weight,
                CapPercent = assignment.CapPercent,
                Status = assignment.Status
            };
        }

        /// <summary>
        /// Resolves names with at most one user query and one agency query, whatever the number of
        /// items.
        /// </summary>
        private async Task FillSubjectNamesAsync(List<KpiProgressItem> items)
        {
            if (items.Count == 0)
                return;

            var userIds = items.Where(x => x.SubjectKind == KpiSubjectKind.Person).Select(x => x.SubjectId).Distinct().ToList();
            var agencyIds = items.Where(x => x.SubjectKind == KpiSubjectKind.Agency).Select(x => x.SubjectId).Distinct().ToList();

            // Each lookup is skipped when it has no ids. A null full name or agency name is stored
            // as an empty string.
            var userNames = userIds.Count == 0
                ? new Dictionary<int, string>()
                : await _userRepository.QueryAll().Where(u => userIds.Contains(u.Id)).Select(u => new { u.Id, u.FullName }).ToDictionaryAsync(u => u.Id, u => u.FullName ?? "");
            var agencyNames = agencyIds.Count == 0
                ? new Dictionary<int, string>()
                : await _agencyRepository.QueryAll().Where(a => agencyIds.Contains(a.Id)).Select(a => new { a.Id, a.Name }).ToDictionaryAsync(a => a.Id, a => a.Name ?? "");

            // Any kind that is not Person is looked up among agencies. Ids with no match get an
            // empty name.
            foreach (var item in items)
            {
                item.SubjectName = item.SubjectKind == KpiSubjectKind.Person
                    ? userNames.GetValueOrDefault(item.SubjectId, "")
                    : agencyNames.GetValueOrDefault(item.SubjectId, "");
            }
        }
    }
}
