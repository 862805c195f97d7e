using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Kpi;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    /// <summary>
    /// Sinh thưởng KPI tháng. Nối bảng <see cref="KpiBonusSetting"/> với điểm kết quả KPI của kỳ → ghi 0..N
    /// <see cref="PayrollAdjustment"/>.
    /// 
    /// <para>Nguồn điểm lấy <see cref="KpiResult"/> ĐÃ CHỐT trong kỳ (<c>ClosedTime != null</c>) — không
    /// tính lại từ đầu. Chỉ tiêu còn nháp thì không được tính, không sinh thưởng lệch.</para>
    /// 
    /// <para>Chủ thể không có chỉ tiêu nào được chốt, hoặc điểm không rơi vào bậc nào → bỏ qua kèm lý do,
    /// không nội suy “bậc gần nhất”.</para>
    /// 
    /// <para><b>Gỡ vết khi thu hồi</b>: mẫu/tier/chỉ tiêu bị tắt hay mất điểm thì thưởng đã sinh được
    /// GỠ, không để treo tiền sai.</para>
    ///
    /// <para><b>Phạm vi</b>: CHỈ ĐỌC dữ liệu nguồn (<c>KpiResult</c>, <c>KpiBonusSetting</c>), CHỈ ghi
    /// <see cref="PayrollAdjustment"/>.</para>
    /// </summary>
    public class KpiBonusEngineService : IKpiBonusEngineService
    {
        // Tiền đồng không lẻ hào: cho `100 tỷ × 1,05` thì ra 105 tỷ CHẴN, không 104.999.999.999,9.
        private const int MoneyDecimals = 0;

        // Lý do khi dòng cấu hình bị gỡ mềm: dòng đã sinh thưởng → GỠ vết, dòng chưa sinh → không đủ điều kiện.
        private const string DeletedSettingReason = "Dòng cấu hình thưởng đã bị gỡ";

        private readonly IRepository<KpiBonusSetting> _settingRepository;
        private readonly IRepository<KpiBonusPolicy> _policyRepository;
        private readonly IRepository<KpiAssignment> _assignmentRepository;
        private readonly IRepository<KpiResult> _resultRepository;
        private readonly IRepository<PayrollAdjustment> _adjustmentRepository;
        private readonly IRepository<Agency> _agencyRepository;
        private readonly IUserRepository<User> _userRepository;
        private readonly IKpiBonusPolicyService _policyService;
        private readonly IKpiPeriodSettings _periodSettings;
        private readonly IKpiVisibilityResolver _visibility;
        private readonly IKpiAuditService _audit;
        private readonly ILogger<KpiBonusEngineService> _logger;

        public KpiBonusEngineService(IRepository<KpiBonusSetting> settingRepository,
            IRepository<KpiBonusPolicy> policyRepository,
            IRepository<KpiAssignment> assignmentRepository,
            IRepository<KpiResult> resultRepository,
            IRepository<PayrollAdjustment> adjustmentRepository,
            IRepository<Agency> agencyRepository,
            IUserRepository<User> userRepository,
            IKpiBonusPolicyService policyService,
            IKpiPeriodSettings periodSettings,
            IKpiVisibilityResolver visibility,
            IKpiAuditService audit,
            ILogger<KpiBonusEngineService> logger)
        {
            _settingRepository = settingRepository;
            _policyRepository = policyRepository;
            _assignmentRepository = assignmentRepository;
            _resultRepository = resultRepository;
            _adjustmentRepository = adjustmentRepository;
            _agencyRepository = agencyRepository;
            _userRepository = userRepository;
            _policyService = policyService;
            _periodSettings = periodSettings;
            _visibility = visibility;
            _audit = audit;
            _logger = logger;
        }

        /// <inheritdoc />
        public async Task<KpiBonusPreviewResult> PreviewAsync(KpiBonusRunModel model, int currentUserId)
        {
            var result = new KpiBonusPreviewResult
            {
                PeriodYear = model.PeriodYear,
                PeriodMonth = model.PeriodMonth,
                BonusEnabled = await _periodSettings.IsBonusEnabledAsync(),
                IsTrialPeriod = await _periodSettings.IsTrialPeriodAsync(model.PeriodYear, model.PeriodMonth),
            };

            // An invalid period still returns the switch and trial flags, but with no items and
            // zero counts. Unlike Generate, it adds no reason.
            if (!IsValidPeriod(model)) return result;

            var rows = await ComputeAsync(model, result.BonusEnabled, currentUserId);

            // Dòng cấu hình đã bị gỡ chỉ dùng để thu hồi khi sinh thưởng, không hiển thị ở bản xem trước.
            var items = rows.Where(r => r.Reason != DeletedSettingReason).ToList();
            result.Items = items;
            result.SettingCount = items.Count;
            result.GeneratingCount = items.Count(r => r.WillGenerate);
            result.TotalAmount = items.Where(r => r.WillGenerate).Sum(r => r.BonusAmount);
            return result;
        }

        /// <inheritdoc />
        public async Task<KpiBonusGenerateResult> GenerateAsync(KpiBonusRunModel model, CurrentUser currentUser)
        {
            var result = new KpiBonusGenerateResult { PeriodYear = model.PeriodYear, PeriodMonth = model.PeriodMonth };

            // Kiểm kỳ TRƯỚC KHI tính và ghi.
            if (!IsValidPeriod(model))
            {
                result.SkipReasons.Add("Kỳ không hợp lệ");
                return result;
            }

            var bonusEnabled = await _periodSettings.IsBonusEnabledAsync();
            // Visibility is turned off here, so generation covers every setting in scope, not only
            // the users the caller may view. Otherwise, running it as a limited user would leave
            // other people's existing bonuses untouched and never withdrawn.
            var rows = await ComputeAsync(model, bonusEnabled, currentUser.UserId, false);

            // Khóa tra thưởng sinh bởi cấu hình là SettingId.
            var settingIds = rows.Select(r => r.BonusSettingId).ToList();
            var existing = await _adjustmentRepository.Query()
                .Where(a => a.KpiBonusSettingId != null
                            && a.AppliesToYear == model.PeriodYear
                            && a.AppliesToMonth == model.PeriodMonth
                            && settingIds.Contains(a.KpiBonusSettingId!.Value))
                .ToListAsync();
            // ToDictionary throws on a duplicate key, so this assumes at most one adjustment per
            // setting for a given year and month. Two rows with the same KpiBonusSettingId in the
            // period would fail the whole run before anything is written.
            var bySettingId = existing.ToDictionary(a => a.KpiBonusSettingId!.Value);

            var now = DateTimeOffset.Now;
            foreach (var row in rows)
            {
                bySettingId.TryGetValue(row.BonusSettingId, out var lineExisting);

                if (!row.WillGenerate)
                {
                    result.SkippedCount++;
                    // Deleted-setting rows still count as skipped and can still be withdrawn
                    // below. Only their reason is left out of the report, because they are not
                    // shown in preview either.
                    if (row.Reason != null && row.Reason != DeletedSettingReason)
                        result.SkipReasons.Add($"{row.UserName} (#{row.UserId}): {row.Reason}");

                    // Thu hồi vết thưởng khi mẫu/tier/chỉ tiêu bị tắt hay mất điểm — không để
                    // treo khoản tiền sai khi chạy lại.
                    if (lineExisting != null)
                    {
                        await _adjustmentRepository.DeleteAsync(lineExisting);
                        result.RemovedCount++;
                        await _audit.WriteAsync("Adjustment.Update", nameof(PayrollAdjustment),
                            lineExisting.Id.ToString(),
                            new { lineExisting.UserId, lineExisting.Amount, lineExisting.Reason }, null, currentUser,
                            $"Gỡ thưởng KPI kỳ {model.PeriodMonth:00}/{model.PeriodYear}: {row.Reason}");
                    }
                    continue;
                }

                var reason = BuildReason(row, model);

                if (lineExisting == null)
                {
                    var adjustment = new PayrollAdjustment
                    {
                        Id = Guid.NewGuid(),
                        UserId = row.UserId,
                        AppliesToMonth = model.PeriodMonth,
                        AppliesToYear = model.PeriodYear,
                        Amount = row.BonusAmount,
                        IsPenalty = false,
                        Reason = reason,
                        KpiBonusSettingId = row.BonusSettingId,
                        CreatedTime = now, CreatedBy = currentUser.UserId, CreatedByUserName = currentUser.UserName,
                        UpdatedTime = now, UpdatedBy = currentUser.UserId, UpdatedByUserName = currentUser.UserName,
                    };
                    await _adjustmentRepository.InsertAsync(adjustment);

                    result.CreatedCount++;
                    result.TotalAmount += row.BonusAmount;
                    await _audit.WriteAsync("Adjustment.Generate", nameof(PayrollAdjustment),
                        adjustment.Id.ToString(), null,
                        new { adjustment.UserId, adjustment.Amount, adjustment.Reason, adjustment.KpiBonusSettingId },
                        currentUser, null);
                }
                else
                {
                    var oldValue = new { lineExisting.UserId, lineExisting.Amount, lineExisting.Reason };
                    // The changed check is taken before the fields are overwritten. The update
                    // itself always runs, which refreshes UpdatedTime, but the audit entry is only
                    // written when the amount, reason or user actually differs.
                    var changed = lineExisting.Amount != row.BonusAmount
                                  || lineExisting.Reason != reason
                                  || lineExisting.UserId != row.UserId;

                    lineExisting.UserId = row.UserId;
                    lineExisting.Amount = row.BonusAmount;
                    lineExisting.Reason = reason;
                    lineExisting.IsPenalty = false;
                    lineExisting.UpdatedTime = now;
                    lineExisting.UpdatedBy = currentUser.UserId;
                    lineExisting.UpdatedByUserName = currentUser.UserName;
                    await _adjustmentRepository.UpdateAsync(lineExisting);

                    // An existing line is counted as updated and added to the total on every
                    // rerun, even when nothing changed. TotalAmount is therefore the sum of all
                    // bonuses in effect for the period, not only the new ones.
                    result.UpdatedCount++;
                    result.TotalAmount += row.BonusAmount;
                    if (changed)
                        await _audit.WriteAsync("Adjustment.Update", nameof(PayrollAdjustment),
                            lineExisting.Id.ToString(), oldValue,
                            new { lineExisting.UserId, lineExisting.Amount, lineExisting.Reason }, currentUser, null);
                }
            }

            _logger.LogInformation(
                "Sinh thưởng KPI kỳ {Month:00}/{Year}: tạo {Created}, cập nhật {Updated}, gỡ {Removed}, bỏ qua {Skipped}, tổng {Total}",
                model.PeriodMonth, model.PeriodYear, result.CreatedCount, result.UpdatedCount,
                result.RemovedCount, result.SkippedCount, result.TotalAmount);

            return result;
        }

        // ====================== TÍNH THƯỞNG (dùng chung Preview & Generate) ======================

        /// <summary>
        /// Một dòng của bảng là một dòng của khoản sau khi sinh: sinh ra được thì
        /// <see cref="KpiBonusPreviewItem.WillGenerate"/> = true, số tiền và mã bậc trúng đã ĐỊNH hình;
        /// gạch bỏ thì <see cref="KpiBonusPreviewItem.WillGenerate"/> = false kèm <c>Reason</c> cụ thể.
        /// </summary>
        private async Task<List<KpiBonusPreviewItem>> ComputeAsync(KpiBonusRunModel model, bool bonusEnabled,
            int currentUserId, bool enforceVisibility = true)
        {
            // ---- 1) Cấu hình thưởng trong phạm vi ---------------------------------------------
            // Dòng BỊ GỠ MỀM vẫn được tải (QueryAll) để khoản thưởng đã sinh từ nó được thu hồi.
            var settingQuery = _settingRepository.QueryAll()
                .Include(s => s.BonusPolicy)
                .Where(s => s.PeriodYear == model.PeriodYear && s.PeriodMonth == model.PeriodMonth);
            // A value of 0 or less for UserId or ScoreSubjectId means the filter is not applied.
            if (model.UserId > 0) settingQuery = settingQuery.Where(s => s.UserId == model.UserId);
            if (model.ScoreSubjectId > 0)
            {
                // The values are copied into locals so the query captures plain values rather than
                // the model.
                var scoreKind = model.ScoreSubjectKind;
                var scoreId = model.ScoreSubjectId;
                settingQuery = settingQuery.Where(s => s.ScoreSubjectKind == scoreKind && s.ScoreSubjectId == scoreId);
            }

            // Xem trước chỉ thấy dòng của người mình được xem; sinh thưởng tính toàn bộ.
            if (enforceVisibility && !await _visibility.CanViewAllAsync(currentUserId))
            {
                var visibleUserIds = await _visibility.GetVisibleUserIdsAsync(currentUserId);
                settingQuery = settingQuery.Where(s => visibleUserIds.Contains(s.UserId));
            }

            var settings = await settingQuery.ToListAsync();
            if (settings.Count == 0) return new List<KpiBonusPreviewItem>();

            // ---- 2) Mẫu (kèm bậc) tra theo PolicyId -------------------------------------------
            var policyIds = settings.Select(s => s.BonusPolicyId).Distinct().ToList();
            var policies = await _policyRepository.Query()
                .Include(p => p.Tiers)
                .Where(p => policyIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id);

            // ---- 3) Điểm kết quả ĐÃ CHỐT cho toàn bộ chủ thể nguồn điểm trong kỳ
            var scores = await LoadScoresAsync(settings, model.PeriodYear, model.PeriodMonth);

            // ---- 4) Tên hiển thị: HỌ TÊN cho nhân sự, TÊN ĐƠN VỊ cho đại lý ----
            var userNames = await LoadUserNamesAsync(settings);
            var agencyNames = await LoadAgencyNamesAsync(settings);

            // ---- 5) Dựng & gán bậc, ra từng dòng xem ------------------------------------------
            var items = new List<KpiBonusPreviewItem>();
            // Results are ordered by UserId so the preview lists a recipient's settings together.
            // Generate processes the rows in this same order.
            foreach (var setting in settings.OrderBy(s => s.UserId))
            {
                var key = (setting.ScoreSubjectKind, setting.ScoreSubjectId);
                scores.TryGetValue(key, out var subject);

                var isEmployeeScore = setting.ScoreSubjectKind == KpiSubjectKind.Employee;
                var item = new KpiBonusPreviewItem
                {
                    BonusSettingId = setting.Id,
                    UserId = setting.UserId,
                    UserName = userNames.TryGetValue(setting.UserId, out var un) ? un : string.Empty,
                    // Tên nhân sự lấy từ người dùng, còn lại lấy tên đơn vị từ Agency.
                    ScoreSubjectKind = setting.ScoreSubjectKind,
                    ScoreSubjectId = setting.ScoreSubjectId,
                    ScoreSubjectName = isEmployeeScore
                        ? (userNames.TryGetValue(setting.ScoreSubjectId, out var sn) ? sn : string.Empty)
                        : (agencyNames.TryGetValue(setting.ScoreSubjectId, out var an) ? an : string.Empty),
                    BaseBonusAmount = setting.BaseBonusAmount,
                    Score = subject?.TotalScore,
                    ClosedMetricCount = subject?.ClosedCount ?? 0,
                    IsTrial = subject?.IsTrial ?? false,
                };

                policies.TryGetValue(setting.BonusPolicyId, out var policy);
                item.BonusPolicyName = policy?.Name ?? string.Empty;
                if (policy != null) item.Mode = policy.Mode;

                // The deleted check comes first, before the policy and score checks. Any earlier
                // check would give a different reason, and DeletedSettingReason is the marker
                // Preview uses to hide these rows and Generate uses to keep them out of
                // SkipReasons.
                if (setting.IsDeleted)
                {
                    item.Reason = DeletedSettingReason;
                    items.Add(item);
                    continue;
                }
                if (policy == null)
                {
                    item.Reason = "Không tìm thấy mẫu thưởng của dòng cấu hình";
                    items.Add(item);
                    continue;
                }
                // A subject with no closed results is skipped, even when draft results exist. A
                // score of 0 from nothing closed must not be fed to ResolveTier, because it could
                // match a low tier and pay out.
                if (subject == null || subject.ClosedCount == 0)
                {
                    item.Reason = "Chủ thể nguồn điểm chưa có chỉ tiêu nào được chốt trong kỳ";
                    items.Add(item);
                    continue;
                }

                var tier = _policyService.ResolveTier(policy, subject.TotalScore);
                if (tier == null)
                {
                    item.Reason = $"Điểm {subject.TotalScore:0.##} không rơi vào bậc nào của mẫu '{policy.Name}'";
                    items.Add(item);
                    continue;
                }

                item.TierLabel = DescribeTier(tier);
                item.BonusFactor = tier.BonusFactor;
                // Mẫu AMOUNT lấy mức tiền của bậc; mẫu HỆ SỐ nhân mức gốc.
                var raw = policy.Mode == KpiBonusMode.Amount
                    ? tier.BonusAmount ?? 0m
                    : (tier.BonusFactor ?? 0m) * setting.BaseBonusAmount;
                // The amount is rounded to whole units, with halves rounded away from zero. For
                // example, a factor of 1.05 on a base of 333 gives 349.65, which becomes 350, and
                // 349.5 also becomes 350.
                item.BonusAmount = decimal.Round(raw, MoneyDecimals, MidpointRounding.AwayFromZero);

                // Gạch bỏ với lý do CỤ THỂ, theo thứ tự nguyên nhân gần nhất dễ hiểu nhất.
                if (!policy.IsActive) item.Reason = $"Mẫu thưởng '{policy.Name}' đang tắt hiệu lực";
                else if (subject.IsTrial) item.Reason = "Kỳ thử nghiệm — không sinh thưởng kể cả khi công tắc bật (§7.9)";
                else if (!bonusEnabled) item.Reason = "Công tắc Kpi.EnableBonus đang TẮT";
                else if (item.BonusAmount <= 0) item.Reason = "Bậc trúng cho ra 0 đồng";
                else item.WillGenerate = true;

                // A row that will not generate keeps its tier and factor for display, but its
                // amount is forced to 0. This keeps preview totals and skip rows from showing
                // money that will never be paid.
                if (!item.WillGenerate) item.BonusAmount = 0;
                items.Add(item);
            }

            return items;
        }

        /// <summary>
        /// Tải đúng <b>một lần</b> mọi <see cref="KpiResult"/> ĐÃ CHỐT cho <b>tất cả chủ thể nguồn điểm</b> trong
        /// kỳ, rồi cộng điểm có trọng số theo chủ thể (nhân sự hoặc đại lý).
        /// Chỉ nhận điểm đã CHỐT: chỉ tiêu còn nháp không được tính.
        /// </summary>
        private async Task<Dictionary<(KpiSubjectKind, int), SubjectScore>> LoadScoresAsync(
            List<KpiBonusSetting> settings, int periodYear, int periodMonth)
        {
            var employeeIds = settings.Where(s => s.ScoreSubjectKind == KpiSubjectKind.Employee)
                .Select(s => s.ScoreSubjectId).Distinct().ToList();
            var agencyIds = settings.Where(s => s.ScoreSubjectKind == KpiSubjectKind.Agency)
                .Select(s => s.ScoreSubjectId).Distinct().ToList();

            // Assignments are matched on kind together with id, because an employee id and an
            // agency id can have the same number and must not pick up each other's results.
            var assignments = await _assignmentRepository.Query()
                .Where(a => a.PeriodYear == periodYear && a.PeriodMonth == periodMonth
                            && ((a.SubjectKind == KpiSubjectKind.Employee && employeeIds.Contains(a.SubjectId))
                                || (a.SubjectKind == KpiSubjectKind.Agency && agencyIds.Contains(a.SubjectId))))
                .ToListAsync();

            var result = new Dictionary<(KpiSubjectKind, int), SubjectScore>();
            if (assignments.Count == 0) return result;

            var assignmentIds = assignments.Select(a => a.Id).ToList();
            // ToDictionaryAsync expects at most one closed result per assignment. A second closed
            // result for the same assignment would throw instead of being counted twice.
            var closedResults = await _resultRepository.Query()
                .Where(r => assignmentIds.Contains(r.AssignmentId) && r.ClosedTime != null)
                .ToDictionaryAsync(r => r.AssignmentId);

            foreach (var assignment in assignments)
            {
                if (!closedResults.TryGetValue(assignment.Id, out var closedResult)) continue;

                var key = (assignment.SubjectKind, assignment.SubjectId);
                if (!result.TryGetValue(key, out var agg))
                {
                    agg = new SubjectScore();
                    result[key] = agg;
                }

                // Điểm kết quả CHUNG của chủ thể: cộng THEO CHỈ TIÊU.
                agg.TotalScore += closedResult.WeightedScore;
                agg.ClosedCount++;
                // One trial result is enough to mark the whole subject as trial for the period, so
                // the subject's combined score does not generate a bonus.
                if (closedResult.IsTrial) agg.IsTrial = true;
            }

            return result;
        }

        /// <summary>
        /// Họ tên của người nhận thưởng và của nhân sự là nguồn điểm, tra theo <c>UserId</c>.
        /// </summary>
        private async Task<Dictionary<int, string>> LoadUserNamesAsync(List<KpiBonusSetting> settings)
        {
            var userIds = settings.Select(s => s.UserId).Concat(settings
                    .Where(s => s.ScoreSubjectKind == KpiSubjectKind.Employee)
                    .Select(s => s.ScoreSubjectId))
                .Distinct().ToList();

            // QueryAll is used so that soft-deleted users still show a name on old settings.
            return await _userRepository.QueryAll()
                .Where(u => userIds.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, u => u.FullName ?? string.Empty);
        }

        /// <summary>
        /// Tên đơn vị của các đại lý là nguồn điểm, tra từ bảng Agency.
        /// </summary>
        private async Task<Dictionary<int, string>> LoadAgencyNamesAsync(List<KpiBonusSetting> settings)
        {
            var agencyIds = settings.Where(s => s.ScoreSubjectKind == KpiSubjectKind.Agency)
                .Select(s => s.ScoreSubjectId).Distinct().ToList();
            // This returns early so no query is sent when there are no agency subjects. The user
            // lookup has no such check because it always includes recipients.
            if (agencyIds.Count == 0) return new Dictionary<int, string>();

            return await _agencyRepository.QueryAll()
                .Where(a => agencyIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, a => a.Name ?? string.Empty);
        }

        /// <summary>
        /// The year is limited to 2020 through 2100 and the month to 1 through 12. Anything outside
        /// these ranges stops both preview and generation before any query runs.
        /// </summary>
        private static bool IsValidPeriod(KpiBonusRunModel model) =>
            model.PeriodMonth is >= 1 and <= 12 && model.PeriodYear is >= 2020 and <= 2100;

        /// <summary>
        /// The label shows a half-open interval, with the minimum included and the maximum
        /// excluded. A tier with no MaxScore is open-ended, for example "[90 trở lên]".
        /// </summary>
        private static string DescribeTier(KpiBonusPolicyTier tier) => tier.MaxScore != null
            ? $"[{tier.MinScore:0.##} – {tier.MaxScore:0.##})"
            : $"[{tier.MinScore:0.##} trở lên]";

        /// <summary>Lý do ghi vào <c>PayrollAdjustment.Reason</c>: kỳ + điểm + mẫu + bậc — ai đọc bảng
        /// lương cũng biết khoản thưởng nhận từ bậc nào.</summary>
        private static string BuildReason(KpiBonusPreviewItem row, KpiBonusRunModel model)
        {
            // Only agency-scored rows name the unit, because an employee score belongs to the
            // recipient or is named elsewhere in the line.
            var forUnit = row.ScoreSubjectKind == KpiSubjectKind.Agency ? $", điểm của đơn vị {row.ScoreSubjectName}" : string.Empty;
            return $"Thưởng KPI kỳ {model.PeriodMonth:00}/{model.PeriodYear} — điểm {row.Score:0.##}{forUnit}, " +
                   $"mẫu '{row.BonusPolicyName}' bậc {row.TierLabel}";
        }

        private sealed class SubjectScore
        {
            public decimal TotalScore { get; set; }
            public int ClosedCount { get; set; }
            public bool IsTrial { get; set; }
        }
    }
}
