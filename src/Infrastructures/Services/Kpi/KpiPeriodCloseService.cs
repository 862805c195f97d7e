using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;
using Lada.Framework.Data.Domains.Kpi;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi;

/// <summary>
/// Chốt kỳ (<see cref="IKpiPeriodCloseService"/>): tính giá trị thực từng chỉ tiêu của kỳ, ghi <see cref="KpiResult"/>,
/// đánh dấu chỉ tiêu đã chốt, rồi gọi <see cref="IKpiBonusEngineService.GenerateAsync"/> để sinh giá trị thưởng đề xuất
/// của kỳ. Kỳ thử nghiệm vẫn tính giá trị thực và ghi kết quả (đánh dấu IsTrial).
///
/// Quy tắc giá trị thực một chỉ tiêu của kỳ:
///  - Đã có số nhập tay (<see cref="KpiResult.ManualValue"/>, kể cả số nhập SAU khi đã chốt kỳ) ⇒ dùng số đó (chốt lại).
///  - Còn lại ⇒ tính qua <see cref="IKpiEngineService.GetActualAsync"/>. Chỉ số nhập tay mà thiếu số nhập ⇒ báo lỗi chỉ tiêu đó.
/// </summary>
public class KpiPeriodCloseService(
    IRepository<KpiAssignment> assignmentRepository,
    IRepository<KpiMetric> metricRepository,
    IRepository<KpiResult> resultRepository,
    IKpiEngineService engineService,
    IKpiPeriodSettings periodSettings,
    IKpiManagementScopeResolver managementScope,
    IKpiBonusEngineService bonusEngine,
    IKpiAuditService audit,
    ILogger<KpiPeriodCloseService> logger) : IKpiPeriodCloseService
{
    public async Task<KpiPeriodCloseSummary> CloseAllAsync(int periodYear, int periodMonth, CurrentUser closedBy)
    {
        // Toàn kỳ: CHỈ chốt chỉ tiêu ĐÃ GIAO xong (Assigned) — các trạng thái khác để người giao hoàn tất.
        var assignments = await assignmentRepository.Query()
            .Where(x => x.PeriodYear == periodYear && x.PeriodMonth == periodMonth && x.Status == KpiAssignmentStatus.Assigned)
            .ToListAsync();

        var summary = await CloseAssignmentsAsync(assignments, periodYear, periodMonth, closedBy);
        // Passing a null subject kind makes RunBonusAsync generate bonuses for the whole period
        // rather than for a single subject.
        await RunBonusAsync(periodYear, periodMonth, closedBy, summary, scoreSubjectKind: null, scoreSubjectId: 0);
        return summary;
    }

    public async Task<BaseResult> CloseSubjectAsync(KpiPeriodCloseModel model, CurrentUser currentUser)
    {
        // Input is validated before any scope or database access, so malformed periods fail fast.
        if (model.PeriodMonth is < 1 or > 12)
        {
            return Failed("Tháng của kỳ phải từ 1 đến 12");
        }

        if (model.PeriodYear is < 2020 or > 2100)
        {
            return Failed("Năm của kỳ không hợp lệ");
        }

        // An undefined enum value would otherwise reach the scope check and the queries as an
        // arbitrary integer.
        if (!Enum.IsDefined(typeof(KpiSubjectKind), model.SubjectKind))
        {
            return Failed("Loại chủ thể không hợp lệ");
        }

        // Phạm vi quản lý: người chốt phải quản lý được chủ thể.
        var scopeError = await managementScope.CheckAsync(model.SubjectKind, model.SubjectId, currentUser.UserId);
        if (scopeError != null)
        {
            return Failed(scopeError);
        }

        var periodEnd = KpiPeriod.MonthEnd(model.PeriodYear, model.PeriodMonth);
        // Closing is allowed only strictly after the period's month end, so the period's last
        // instant itself is still too early.
        if (DateTimeOffset.Now <= periodEnd)
        {
            return Failed($"Kỳ {model.PeriodMonth:00}/{model.PeriodYear} chưa kết thúc — chỉ chốt được sau khi hết kỳ");
        }

        // Mọi chỉ tiêu không phải bản nháp của chủ thể trong kỳ đều là ứng viên chốt.
        var assignments = await assignmentRepository.Query()
            .Where(x => x.SubjectKind == model.SubjectKind
                     && x.SubjectId == model.SubjectId
                     && x.PeriodYear == model.PeriodYear
                     && x.PeriodMonth == model.PeriodMonth
                     && x.Status != KpiAssignmentStatus.Draft)
            .ToListAsync();
        // A subject with only Draft assignments in the period has nothing to close.
        if (assignments.Count == 0)
        {
            return Failed($"Chủ thể không có chỉ tiêu đã giao nào trong kỳ {model.PeriodMonth:00}/{model.PeriodYear}");
        }

        // Chốt lại: chỉ trong cửa sổ chốt lại; quá hạn ⇒ từ chối với lý do rõ ràng.
        if (assignments.Any(x => x.Status == KpiAssignmentStatus.Closed))
        {
            var recloseDays = await periodSettings.GetRecloseWindowDaysAsync();
            var deadline = periodEnd.AddDays(recloseDays);
            if (DateTimeOffset.Now > deadline)
            {
                return Failed($"Kỳ {model.PeriodMonth:00}/{model.PeriodYear} đã chốt và hết cửa sổ chốt lại " +
                              $"({recloseDays} ngày, hạn cuối {deadline:dd/MM/yyyy}) — số đã chốt là bất biến");
            }
        }

        // This flag must be read before CloseAssignmentsAsync runs, because that call flips every
        // assignment to Closed. Read afterwards it would always be true, and every first close
        // would be audited as a re-close.
        var bulkClose = assignments.Any(x => x.Status == KpiAssignmentStatus.Closed);
        var summary = await CloseAssignmentsAsync(assignments, model.PeriodYear, model.PeriodMonth, currentUser);
        if (bulkClose)
        {
            // The audit entry stores only counts after the run. The before state is not captured
            // here.
            await audit.WriteAsync("Period.Reclose", nameof(KpiResult),
                $"{model.SubjectKind}:{model.SubjectId}:{model.PeriodYear}-{model.PeriodMonth:00}",
                oldValue: null,
                newValue: new { summary.ClosedCount, summary.UpdatedCount, summary.ErrorCount, summary.IsTrial },
                currentUser, "Chốt lại kỳ đã chốt");
        }

        await RunBonusAsync(model.PeriodYear, model.PeriodMonth, currentUser, summary,
            model.SubjectKind, model.SubjectId);

        var message = $"Đã chốt {summary.ClosedCount} chỉ tiêu kỳ {model.PeriodMonth:00}/{model.PeriodYear}"
                      + (summary.IsTrial ? " (kỳ thử nghiệm — không sinh thưởng)" : "");
        if (summary.ErrorCount > 0)
        {
            message += $". {summary.ErrorCount} chỉ tiêu chưa chốt được: " + string.Join("; ", summary.Errors);
            // A partial close counts as Success as long as at least one assignment closed. It is
            // Failed only when every candidate errored.
            return new BaseResult
            {
                Result = summary.ClosedCount > 0 ? Result.Success : Result.Failed,
                Message = message,
            };
        }

        return new BaseResult { Result = Result.Success, Message = message };
    }

    /// <summary>
    /// Chốt một tập chỉ tiêu của một kỳ — lõi tính giá trị thực + ghi <see cref="KpiResult"/> dùng chung cho cả chốt toàn kỳ
    /// (<see cref="CloseAllAsync"/>) và chốt theo chủ thể (<see cref="CloseSubjectAsync"/>). Không tự sinh thưởng (caller làm).
    /// </summary>
    private async Task<KpiPeriodCloseSummary> CloseAssignmentsAsync(
        List<KpiAssignment> assignments, int periodYear, int periodMonth, CurrentUser closedBy)
    {
        var isTrial = await periodSettings.IsTrialPeriodAsync(periodYear, periodMonth);

        var summary = new KpiPeriodCloseSummary
        {
            PeriodYear = periodYear,
            PeriodMonth = periodMonth,
            IsTrial = isTrial,
        };

        // With no assignments there are no queries. The empty summary still carries the period and
        // the trial flag.
        if (assignments.Count == 0)
        {
            return summary;
        }

        // Metric ids are de-duplicated, since many assignments can share one metric and one lookup
        // per metric is enough.
        var metricIds = assignments.Select(x => x.MetricId).Distinct().ToList();
        var metrics = await metricRepository.QueryAll()
            .Where(m => metricIds.Contains(m.Id))
            .ToDictionaryAsync(m => m.Id);

        var assignmentIds = assignments.Select(x => x.Id).ToList();

        // KpiResult (upsert theo AssignmentId — mỗi chỉ tiêu chỉ có đúng một bản ghi kết quả).
        var existingResults = await resultRepository.Query()
            .Where(r => assignmentIds.Contains(r.AssignmentId))
            .ToDictionaryAsync(r => r.AssignmentId);

        // One timestamp is shared by every result and assignment written in this run, so all rows
        // of a close carry the same ClosedTime.
        var now = DateTimeOffset.Now;

        foreach (var assignment in assignments)
        {
            // existing stays null when the assignment has no result row yet. That leads to an
            // insert below, and ResolveActualAsync has no manual value to use.
            existingResults.TryGetValue(assignment.Id, out var existing);

            if (!metrics.TryGetValue(assignment.MetricId, out var metric))
            {
                AddError(summary, assignment, null, "không tìm thấy chỉ số của chỉ tiêu");
                continue;
            }

            var (actual, errorReason) = await ResolveActualAsync(
                assignment, metric, existing, periodYear, periodMonth);
            // A failure affects only this assignment. It is recorded in the summary and the loop
            // continues with the rest.
            if (errorReason != null || actual == null)
            {
                AddError(summary, assignment, metric, errorReason ?? "không lấy được giá trị thực");
                continue;
            }

            var actualValue = actual.Value;
            var detailJson = actual.DetailJson;

            var score = engineService.CalculateScore(metric, assignment, actualValue);

            if (existing == null)
            {
                await resultRepository.InsertAsync(new KpiResult
                {
                    AssignmentId = assignment.Id,
                    ActualValue = actualValue,
                    CompletionPercent = score.CappedCompletionPercent,
                    WeightedScore = score.WeightedScore,
                    DetailJson = detailJson,
                    Numerator = actual.Numerator,
                    Denominator = actual.Denominator,
                    IsTrial = isTrial,
                    ClosedTime = now,
                    ClosedById = closedBy.UserId,
                    CreatedTime = now, CreatedBy = closedBy.UserId, CreatedByUserName = closedBy.UserName,
                    UpdatedTime = now, UpdatedBy = closedBy.UserId, UpdatedByUserName = closedBy.UserName,
                });
                summary.ClosedCount++;
            }
            else
            {
                existing.ActualValue = actualValue;
                existing.CompletionPercent = score.CappedCompletionPercent;
                existing.WeightedScore = score.WeightedScore;
                existing.DetailJson = detailJson;
                existing.Numerator = actual.Numerator;
                existing.Denominator = actual.Denominator;
                existing.IsTrial = isTrial;
                existing.ClosedTime = now;
                existing.ClosedById = closedBy.UserId;
                existing.UpdatedTime = now;
                existing.UpdatedBy = closedBy.UserId;
                existing.UpdatedByUserName = closedBy.UserName;
                await resultRepository.UpdateAsync(existing);
                // ClosedCount counts both inserts and updates. UpdatedCount counts only rows that
                // already existed, so it is never larger than ClosedCount.
                summary.ClosedCount++;
                summary.UpdatedCount++;
            }

            // Đánh dấu chỉ tiêu đã chốt kỳ (trạng thái chính thức của chỉ tiêu trong kỳ).
            if (assignment.Status != KpiAssignmentStatus.Closed)
            {
                assignment.Status = KpiAssignmentStatus.Closed;
                assignment.UpdatedTime = now;
                assignment.UpdatedBy = closedBy.UserId;
                assignment.UpdatedByUserName = closedBy.UserName;
                await assignmentRepository.UpdateAsync(assignment);
            }
        }

        return summary;
    }

    /// <summary>
    /// Chốt kỳ xong ⇒ sinh thưởng trên kết quả mới chốt. Truyền chủ thể ⇒ lọc theo ScoreSubjectKind+ScoreSubjectId;
    /// toàn kỳ (scoreSubjectKind null) ⇒ sinh cho cả kỳ. Best-effort: lỗi chỉ ghi log, chạy lại Generate thủ công.
    /// </summary>
    private async Task RunBonusAsync(int periodYear, int periodMonth, CurrentUser actor,
        KpiPeriodCloseSummary summary, KpiSubjectKind? scoreSubjectKind, int scoreSubjectId)
    {
        // If nothing was closed, there are no new results to base bonuses on, so generation is
        // skipped entirely.
        if (summary.ClosedCount == 0)
        {
            return;
        }

        try
        {
            var bonusModel = new KpiBonusRunModel { PeriodYear = periodYear, PeriodMonth = periodMonth };
            // The bonus run is narrowed to one subject only when both a kind and a positive id are
            // given. Otherwise the model keeps only the period, and generation covers the whole
            // period.
            if (scoreSubjectKind.HasValue && scoreSubjectId > 0)
            {
                bonusModel.ScoreSubjectKind = scoreSubjectKind.Value;
                bonusModel.ScoreSubjectId = scoreSubjectId;
            }

            var bonus = await bonusEngine.GenerateAsync(bonusModel, actor);
            summary.BonusCreatedCount = bonus.CreatedCount;
            summary.BonusUpdatedCount = bonus.UpdatedCount;
            summary.BonusTotalAmount = bonus.TotalAmount;
        }
        catch (Exception exception)
        {
            // A bonus failure is only logged. The results and assignment statuses written above
            // stay closed, and bonuses must be regenerated separately.
            logger.LogError(exception, "Chốt kỳ {Month:00}/{Year}: sinh thưởng lỗi — kỳ vẫn chốt xong, chạy lại Generate thủ công",
                periodMonth, periodYear);
        }
    }

    /// <summary>
    /// Giá trị thực của một chỉ tiêu khi chốt kỳ: có nhập tay (kể cả số nhập SAU khi đã chốt kỳ,
    /// <see cref="SaveManualValueAsync"/>) ⇒ dùng số đó; còn lại ⇒ nạp từ nguồn dữ liệu qua engine — lỗi theo từng
    /// chỉ tiêu chỉ ảnh hưởng chỉ tiêu đó (ErrorReason != null ⇒ caller ghi lỗi, chỉ tiêu khác đi tiếp).
    /// </summary>
    private async Task<(KpiActualResult? Actual, string? ErrorReason)> ResolveActualAsync(
        KpiAssignment assignment, KpiMetric metric, KpiResult? existing, int periodYear, int periodMonth)
    {
        // A stored manual value always wins over the engine, even one saved after the period was
        // already closed. This is how a re-close picks up a corrected number.
        if (existing?.ManualValue != null)
        {
            var detailJson = BuildManualDetailJson(existing, periodYear, periodMonth);
            return (KpiActualResult.From(existing.ManualValue.Value, detailJson), null);
        }

        // Chỉ số nhập tay mà chưa nhập số ⇒ không biết để chốt.
        if (metric.SourceType == KpiSourceType.ManualInput)
        {
            // A manual-input metric with no stored value cannot fall back to the engine. It is
            // reported as an error so the user enters a value and closes again.
            return (null, "chỉ số nhập tay nhưng chưa có giá trị nhập — nhập giá trị rồi chốt lại");
        }

        try
        {
            // Engine failures are caught per assignment, so one broken data source does not stop
            // the whole close.
            var ctx = KpiActualContext.ForMonth(assignment.SubjectKind, assignment.SubjectId, periodYear, periodMonth);
            var actual = await engineService.GetActualAsync(metric, ctx);
            return (actual, null);
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Chốt kỳ {Month:00}/{Year}: chỉ tiêu #{AssignmentId} chỉ số {MetricCode} lỗi nguồn dữ liệu",
                periodMonth, periodYear, assignment.Id, metric.Code);
            return (null, "nguồn dữ liệu lỗi — xem log máy chủ để biết chi tiết");
        }
    }

    /// <summary>
    /// The detail records that the value came from manual entry, along with its reason and the last
    /// user who updated the row.
    /// </summary>
    private static string BuildManualDetailJson(KpiResult existing, int periodYear, int periodMonth) =>
        JsonConvert.SerializeObject(new
        {
            Source = "Giá trị nhập tay",
            Period = $"{periodMonth:00}/{periodYear}",
            Value = existing.ManualValue,
            Reason = existing.ManualReason,
            Operator = existing.UpdatedByUserName,
        });

    private static void AddError(KpiPeriodCloseSummary summary, KpiAssignment assignment, KpiMetric? metric, string reason)
    {
        // Each error names the assignment id and the metric code, or "?" when the metric was not
        // found, so the message can be joined into the response text.
        summary.ErrorCount++;
        summary.Errors.Add($"chỉ tiêu #{assignment.Id} ({metric?.Code ?? "?"}): {reason}");
    }

    public async Task<KpiRecloseWindowItem> GetRecloseWindowAsync(
        int periodYear, int periodMonth, KpiSubjectKind? subjectKind, int subjectId, CurrentUser currentUser)
    {
        var periodEnd = KpiPeriod.MonthEnd(periodYear, periodMonth);
        var windowDays = await periodSettings.GetRecloseWindowDaysAsync();
        var deadline = periodEnd.AddDays(windowDays);
        var now = DateTimeOffset.Now;
        var item = new KpiRecloseWindowItem
        {
            PeriodYear = periodYear,
            PeriodMonth = periodMonth,
            PeriodEnd = periodEnd,
            IsPeriodEnded = now > periodEnd,
            RecloseWindowDays = windowDays,
            RecloseDeadline = deadline,
            IsRecloseWindowOpen = now > periodEnd && now <= deadline,
            RemainingDays = now > periodEnd && now <= deadline
                ? (int)Math.Ceiling((deadline - now).TotalDays)
                : 0,
        };

        if (subjectKind.HasValue && subjectId > 0)
        {
            // IsClosed is filled only when the caller manages the subject. Without permission it
            // keeps its default, so the closed state of an unmanaged subject is not revealed.
            if (await managementScope.CheckAsync(subjectKind.Value, subjectId, currentUser.UserId) == null)
            {
                item.IsClosed = await assignmentRepository.Query().AnyAsync(x =>
                    x.SubjectKind == subjectKind.Value && x.SubjectId == subjectId
                    && x.PeriodYear == periodYear && x.PeriodMonth == periodMonth
                    && x.Status == KpiAssignmentStatus.Closed);
            }
        }

        item.Message = BuildRecloseMessage(item);
        return item;
    }

    private static string BuildRecloseMessage(KpiRecloseWindowItem item)
    {
        var period = $"{item.PeriodMonth:00}/{item.PeriodYear}";
        if (!item.IsPeriodEnded)
        {
            return $"Kỳ {period} chưa kết thúc — chỉ chốt được sau khi hết kỳ";
        }

        // Only an explicit false gives the "never closed" message. When IsClosed was not filled,
        // the message falls through to the window wording.
        if (item.IsClosed == false)
        {
            return $"Kỳ {period} đã kết thúc, chưa chốt lần nào";
        }

        if (item.IsRecloseWindowOpen)
        {
            return $"Còn {item.RemainingDays} ngày để chốt lại kỳ {period} " +
                   $"(cửa sổ {item.RecloseWindowDays} ngày, hạn cuối {item.RecloseDeadline:dd/MM/yyyy})";
        }

        return $"Đã hết cửa sổ chốt lại kỳ {period} " +
               $"({item.RecloseWindowDays} ngày, hạn cuối {item.RecloseDeadline:dd/MM/yyyy}) — số đã chốt là bất biến";
    }

    /// <summary>
    /// Nhập giá trị thực TAY cho một chỉ tiêu: lưu vào <see cref="KpiResult.ManualValue"/> với lý do; quyền: người quản lý
    /// của chủ thể. Khi chỉ tiêu đã chốt thì cần chốt lại kỳ để cập nhật điểm.
    /// </summary>
    public async Task<BaseResult> SaveManualValueAsync(KpiManualValueModel model, CurrentUser currentUser)
    {
        // A reason is mandatory. It is trimmed before being stored, and it is written to the audit
        // trail.
        if (string.IsNullOrWhiteSpace(model.ManualReason))
        {
            return Failed("Phải ghi lý do khi nhập tay giá trị thực");
        }

        var assignment = await assignmentRepository.Query().FirstOrDefaultAsync(x => x.Id == model.AssignmentId);
        if (assignment == null)
        {
            return Failed("Không tìm thấy chỉ tiêu");
        }

        // Cùng phạm vi quản lý với CloseSubjectAsync. Không trả lý do không được phép để không lộ sự tồn tại.
        var scopeError = await managementScope.CheckAsync(
            assignment.SubjectKind, assignment.SubjectId, currentUser.UserId);
        if (scopeError != null)
        {
            // This returns the same text as a missing assignment, so an out-of-scope caller cannot
            // tell the two cases apart.
            return Failed("Không tìm thấy chỉ tiêu");
        }

        // Số đã chốt là bất biến sau khi hết cửa sổ chốt lại: chặn sửa giá trị nhập tay.
        if (assignment.Status == KpiAssignmentStatus.Closed)
        {
            var periodEnd = KpiPeriod.MonthEnd(assignment.PeriodYear, assignment.PeriodMonth);
            var windowDays = await periodSettings.GetRecloseWindowDaysAsync();
            // Manual edits to a closed assignment follow the same deadline as re-closing: the
            // period end plus the configured window days.
            if (DateTimeOffset.Now > periodEnd.AddDays(windowDays))
            {
                return Failed($"Kỳ {assignment.PeriodMonth:00}/{assignment.PeriodYear} đã chốt và hết cửa sổ chốt lại " +
                              $"({windowDays} ngày) — không sửa được giá trị nữa");
            }
        }

        var now = DateTimeOffset.Now;
        var existing = await resultRepository.Query().FirstOrDefaultAsync(r => r.AssignmentId == model.AssignmentId);
        // The previous value and reason are captured before the row is overwritten, so the audit
        // entry can show both the before and after state.
        var oldManualValue = existing?.ManualValue;
        var oldManualReason = existing?.ManualReason;

        if (existing == null)
        {
            existing = new KpiResult
            {
                AssignmentId = model.AssignmentId,
                ManualValue = model.ManualValue,
                ManualReason = model.ManualReason.Trim(),
                CreatedTime = now, CreatedBy = currentUser.UserId, CreatedByUserName = currentUser.UserName,
                UpdatedTime = now, UpdatedBy = currentUser.UserId, UpdatedByUserName = currentUser.UserName,
            };
            await resultRepository.InsertAsync(existing);
        }
        else
        {
            existing.ManualValue = model.ManualValue;
            existing.ManualReason = model.ManualReason.Trim();
            existing.UpdatedTime = now;
            existing.UpdatedBy = currentUser.UserId;
            existing.UpdatedByUserName = currentUser.UserName;
            await resultRepository.UpdateAsync(existing);
        }

        // A new row may not have an Id yet. In that case the audit key falls back to the
        // assignment id so the entry stays traceable.
        await audit.WriteAsync("ManualValue.Save", nameof(KpiResult),
            existing.Id > 0 ? existing.Id.ToString() : $"assignment:{model.AssignmentId}",
            oldValue: oldManualValue.HasValue
                ? new { Value = oldManualValue, Reason = oldManualReason }
                : null,
            newValue: new { Value = existing.ManualValue, Reason = existing.ManualReason }, currentUser, null);

        return new BaseResult
        {
            Result = Result.Success,
            Message = assignment.Status == KpiAssignmentStatus.Closed
                ? "Đã lưu giá trị nhập tay — chốt lại kỳ để cập nhật điểm"
                : "Đã lưu giá trị nhập tay, sẽ dùng khi chốt kỳ",
        };
    }

    private static BaseResult Failed(string message) => new() { Result = Result.Failed, Message = message };
}
