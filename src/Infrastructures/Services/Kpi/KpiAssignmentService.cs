using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Kpi;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Kpi;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    /// <summary>
    /// D9.01 KPI &rarr; C# — service giao chỉ tiêu KPI cho NHÂN VIÊN hoặc ĐƠN VỊ trong một kỳ
    /// (per-subject). Xác thực: loại chủ thể hợp lệ, kỳ hợp lệ, giá trị &gt; 0, trọng số &gt; 0 và
    /// &le; 100%, trần % &gt; 0. NGHIỆP VỤ KPI (legacy): Admin được giao tất cả; quản lý chỉ giao
    /// cho cấp dưới trực tiếp (nhân viên thuộc đơn vị mình, đơn vị con mình). Chỉ giao chỉ số đang
    /// hoạt động; nhân viên phải là nhân viên nội bộ, đơn vị phải hoạt động.
    /// </summary>
    public class KpiAssignmentService : IKpiAssignmentService
    {
        private readonly IRepository<KpiAssignment> _assignmentRepository;
        private readonly IRepository<KpiMetric> _metricRepository;
        private readonly IRepository<Agency> _agencyRepository;
        private readonly IUserRepository<User> _userRepository;
        private readonly IKpiVisibilityResolver _visibility;
        private readonly IKpiManagementScopeResolver _managementScope;

        public KpiAssignmentService(
            IRepository<KpiAssignment> assignmentRepository,
            IRepository<KpiMetric> metricRepository,
            IRepository<Agency> agencyRepository,
            IUserRepository<User> userRepository,
            IKpiVisibilityResolver visibility,
            IKpiManagementScopeResolver managementScope)
        {
            _assignmentRepository = assignmentRepository;
            _metricRepository = metricRepository;
            _agencyRepository = agencyRepository;
            _userRepository = userRepository;
            _visibility = visibility;
            _managementScope = managementScope;
        }

        /// <inheritdoc />
        public async Task<SmartTableResult<KpiAssignmentItem>> Search(SmartTableParam param, CurrentUser currentUser)
        {
            var query = _assignmentRepository.Query().Include(x => x.Metric).AsQueryable();

            // filters legacy gom trong SearchObject — key cố định
            if (param.Search?.PredicateObject != null)
            {
                // The filter keys are read dynamically, so a missing key or a value that cannot be
                // converted fails only at run time. Each filter that is present narrows the query
                // further with AND.
                dynamic filter = param.Search.PredicateObject;

                if (filter.Keyword != null)
                {
                    // The keyword is trimmed and lower-cased, then matched as a substring of
                    // either the metric code or the metric name.
                    var keyword = ((string)filter.Keyword).Trim().ToLower();
                    query = query.Where(x =>
                        x.Metric.Code.ToLower().Contains(keyword) ||
                        x.Metric.Name.ToLower().Contains(keyword));
                }
                if (filter.MetricId != null)
                {
                    int metricId = filter.MetricId;
                    query = query.Where(x => x.MetricId == metricId);
                }
                if (filter.SubjectKind != null)
                {
                    var subjectKind = (KpiSubjectKind)filter.SubjectKind;
                    query = query.Where(x => x.SubjectKind == subjectKind);
                }
                if (filter.SubjectId != null)
                {
                    int subjectId = filter.SubjectId;
                    query = query.Where(x => x.SubjectId == subjectId);
                }
                if (filter.PeriodYear != null)
                {
                    int periodYear = filter.PeriodYear;
                    query = query.Where(x => x.PeriodYear == periodYear);
                }
                if (filter.PeriodMonth != null)
                {
                    int periodMonth = filter.PeriodMonth;
                    query = query.Where(x => x.PeriodMonth == periodMonth);
                }
                if (filter.Status != null)
                {
                    var status = (KpiAssignmentStatus)filter.Status;
                    query = query.Where(x => x.Status == status);
                }
            }

            // V4 (RULE_SCOPE scope=Search): càn độ được xem — Admin thấy tất cả, người khác chỉ
            // thấy chỉ tiêu của đơn vị (mình hoặc đơn vị con trực tiếp) và nhân viên thuộc đơn vị đó
            if (!await _visibility.CanViewAllAsync(currentUser.UserId))
            {
                var visibleUserIds = await _visibility.GetVisibleUserIdsAsync(currentUser.UserId);
                var visibleAgencyIds = await _visibility.GetVisibleAgencyIdsAsync(currentUser.UserId);
                query = query.Where(x =>
                    (x.SubjectKind == KpiSubjectKind.Employee && visibleUserIds.Contains(x.SubjectId)) ||
                    (x.SubjectKind == KpiSubjectKind.Agency && visibleAgencyIds.Contains(x.SubjectId)));
            }

            // mặc định mới nhất trước — không nhận param.Sort thừa từ legacy
            param.Sort = new Sort { Predicate = nameof(KpiAssignment.CreatedTime), Reverse = true };
            var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());

            // Names are filled in only for the page that was returned, after paging, so this
            // lookup is limited to one page of items.
            await FillDisplayNamesAsync(result.Items);
            return result;
        }

        /// <inheritdoc />
        public async Task<KpiAssignmentModel?> GetById(int id, CurrentUser currentUser)
        {
            var entity = await _assignmentRepository.Query().FirstOrDefaultAsync(x => x.Id == id);
            if (entity == null)
            {
                return null;
            }

            // V4: RULE_ACCESS read=all, FIELD_SCOPE SubjectId — không xem được chỉ tiêu của chủ thể
            // ngoài phần được phép (coi như không thấy)
            if (!await _visibility.CanViewAllAsync(currentUser.UserId))
            {
                var visible = entity.SubjectKind == KpiSubjectKind.Employee
                    ? (await _visibility.GetVisibleUserIdsAsync(currentUser.UserId)).Contains(entity.SubjectId)
                    : (await _visibility.GetVisibleAgencyIdsAsync(currentUser.UserId)).Contains(entity.SubjectId);
                if (!visible)
                {
                    return null;
                }
            }

            return entity.ToModel();
        }

        /// <inheritdoc />
        public async Task<KpiAssignmentSaveResult> CreateOrUpdate(KpiAssignmentModel model, CurrentUser currentUser)
        {
            // Input validation comes before any database access. A bad model gets its message
            // without any query being made.
            var validationError = ValidateInput(model);
            if (validationError != null)
            {
                return SaveFailed(validationError);
            }

            var metric = await _metricRepository.Query().FirstOrDefaultAsync(m => m.Id == model.MetricId);
            if (metric == null)
            {
                return SaveFailed("Không tìm thấy chỉ số được giao");
            }

            // quy ước: loại chủ thể phải khớp phạm vi áp dụng của chỉ số
            if (metric.ApplicableTo != model.SubjectKind)
            {
                return SaveFailed($"Chỉ số '{metric.Name}' áp cho {DescribeSubjectKind(metric.ApplicableTo)}, không giao được cho {DescribeSubjectKind(model.SubjectKind)}");
            }

            // RULE_SCOPE scope=Create (legacy, quản lý chỉ giao cho cấp dưới) + kiểm tra chủ thể còn hoạt động
            var scopeError = await CheckManagementScopeAsync(model.SubjectKind, model.SubjectId, currentUser.UserId);
            if (scopeError != null)
            {
                return SaveFailed(scopeError);
            }

            var subjectError = await CheckSubjectActiveAsync(model.SubjectKind, model.SubjectId);
            if (subjectError != null)
            {
                return SaveFailed(subjectError);
            }

            KpiAssignment entity;
            if (model.Id > 0)
            {
                entity = await _assignmentRepository.Query().FirstOrDefaultAsync(x => x.Id == model.Id);
                if (entity == null)
                {
                    return SaveFailed("Không tìm thấy chỉ tiêu cần cập nhật");
                }

                // kỳ đã chốt mới đến "chỉnh sửa sau chốt" (KpiOperationController) — giao chỉ tiêu không sửa được
                if (entity.Status == KpiAssignmentStatus.Finalized)
                {
                    return SaveFailed("Chỉ tiêu thuộc kỳ đã chốt — không sửa được");
                }

                // PUT là giao bổ sung/điều chỉnh — KHÔNG đổi khóa nghiệp vụ (chủ thể/kỳ).
                // legacy đổi SubjectId tùy tiện, duplicate check chỉ chạy khi metric khác — 2 chủ thể
                // cùng có "MetricId=1" sau PUT. .NET chặn đứng ở đây thay vì chấp nhận trùng âm thầm
                if (entity.SubjectKind != model.SubjectKind || entity.SubjectId != model.SubjectId
                    || entity.PeriodYear != model.PeriodYear || entity.PeriodMonth != model.PeriodMonth)
                {
                    return SaveFailed("Không đổi được chủ thể hoặc kỳ của chỉ tiêu — xoá dòng cũ và giao lại");
                }

                // chỉ số vừa ngừng hoạt động — giữ nguyên MetricId cũ thì cho sửa phần còn lại,
                // đổi sang metric khác thì chặn (đã teo kịch bản mới)
                if (!metric.IsActive && entity.MetricId != model.MetricId)
                {
                    return SaveFailed($"Chỉ số '{metric.Name}' đã ngừng hoạt động — không giao mới được");
                }
                // The duplicate check leaves out the row's own id, so saving a row with its own
                // metric unchanged does not count as a clash.
                var dupExcludingSelf = await _assignmentRepository.Query().AnyAsync(
                    x => x.Id != entity.Id && x.MetricId == model.MetricId
                        && x.SubjectKind == model.SubjectKind && x.SubjectId == model.SubjectId
                        && x.PeriodYear == model.PeriodYear && x.PeriodMonth == model.PeriodMonth);
                if (dupExcludingSelf)
                {
                    return SaveFailed($"Chỉ số '{metric.Name}' đã được giao cho chủ thể này trong kỳ {model.PeriodMonth:00}/{model.PeriodYear}");
                }

                entity.MetricId = model.MetricId;
                entity.TargetValue = model.TargetValue;
                entity.Weight = model.Weight;
                entity.CapPercent = model.CapPercent;
                entity.Note = model.Note?.Trim();
                entity.UpdatedTime = DateTimeOffset.Now;
                entity.UpdatedBy = currentUser.UserId;
                entity.UpdatedByUserName = currentUser.UserName;
                await _assignmentRepository.UpdateAsync(entity);
            }
            else
            {
                if (!metric.IsActive)
                {
                    return SaveFailed($"Chỉ số '{metric.Name}' đã ngừng hoạt động — không giao mới được");
                }

                // A new row is refused if any row for the same subject and period is Finalized;
                // one frozen row freezes the whole period. The update path checks only the row
                // being edited.
                var periodFinalized = await _assignmentRepository.Query().AnyAsync(x =>
                    x.SubjectKind == model.SubjectKind && x.SubjectId == model.SubjectId
                    && x.PeriodYear == model.PeriodYear && x.PeriodMonth == model.PeriodMonth
                    && x.Status == KpiAssignmentStatus.Finalized);
                if (periodFinalized)
                {
                    return SaveFailed($"Kỳ {model.PeriodMonth:00}/{model.PeriodYear} của chủ thể đã chốt — không giao thêm chỉ tiêu được");
                }

                var duplicated = await _assignmentRepository.Query().AnyAsync(x =>
                    x.MetricId == model.MetricId && x.SubjectKind == model.SubjectKind
                    && x.SubjectId == model.SubjectId && x.PeriodYear == model.PeriodYear
                    && x.PeriodMonth == model.PeriodMonth);
                if (duplicated)
                {
                    return SaveFailed($"Chỉ số '{metric.Name}' đã được giao cho chủ thể này trong kỳ {model.PeriodMonth:00}/{model.PeriodYear}");
                }

                // Status is always forced to Draft here, whatever the model carries, so a new row
                // has to go through Assign to become Assigned.
                entity = model.ToEntity();
                entity.Status = KpiAssignmentStatus.Draft;
                entity.AssignedById = currentUser.UserId;
                entity.Note = model.Note?.Trim();
                entity.CreatedTime = DateTimeOffset.Now;
                entity.CreatedBy = currentUser.UserId;
                entity.CreatedByUserName = currentUser.UserName;
                entity.UpdatedTime = DateTimeOffset.Now;
                entity.UpdatedBy = currentUser.UserId;
                entity.UpdatedByUserName = currentUser.UserName;
                await _assignmentRepository.InsertAsync(entity);
            }

            // tổng trọng số chỉ là CẢNH BÁO (legacy không khóa lưu) — phải đủ 100% mới Assign được
            var totalWeight = await GetTotalWeightAsync(model.SubjectKind, model.SubjectId, model.PeriodYear, model.PeriodMonth);
            return new KpiAssignmentSaveResult
            {
                Result = Result.Success,
                Message = model.Id > 0 ? "Cập nhật chỉ tiêu thành công" : "Giao chỉ tiêu thành công",
                TotalWeight = totalWeight,
                WeightWarning = totalWeight == 100m ? null : $"Tổng trọng số của chủ thể trong kỳ hiện là {totalWeight:0.##}% (phải đủ 100% mới chuyển Đã giao được)"
            };
        }

        /// <inheritdoc />
        public async Task<BaseResult> Delete(int id, CurrentUser currentUser)
        {
            var entity = await _assignmentRepository.Query().FirstOrDefaultAsync(x => x.Id == id);
            if (entity == null)
            {
                return Failed("Không tìm thấy chỉ tiêu cần xoá");
            }

            // V4 (RULE_SCOPE scope=Delete): chỉ xoá được chỉ tiêu trong phần quản lý — không tiết lộ
            // sự tồn tại của chỉ tiêu ngoài phần quản lý
            var scopeError = await CheckManagementScopeAsync(entity.SubjectKind, entity.SubjectId, currentUser.UserId);
            if (scopeError != null)
            {
                return Failed("Không tìm thấy chỉ tiêu cần xoá");
            }

            // The scope check comes before the Finalized check. An out-of-scope user therefore
            // never finds out that a row is frozen.
            if (entity.Status == KpiAssignmentStatus.Finalized)
            {
                return Failed("Chỉ tiêu thuộc kỳ đã chốt — không xoá được");
            }

            // This is a soft delete done by setting a flag and saving, not by removing the row.
            entity.IsDeleted = true;
            entity.UpdatedTime = DateTimeOffset.Now;
            entity.UpdatedBy = currentUser.UserId;
            entity.UpdatedByUserName = currentUser.UserName;
            await _assignmentRepository.UpdateAsync(entity);
            return new BaseResult { Result = Result.Success, Message = "Xoá chỉ tiêu thành công" };
        }

        /// <inheritdoc />
        public async Task<BaseResult> Assign(KpiAssignmentAssignModel model, CurrentUser currentUser)
        {
            if (model.PeriodMonth < 1 || model.PeriodMonth > 12)
            {
                return Failed("Tháng của kỳ phải từ 1 đến 12");
            }

            // RULE_SCOPE scope=Assign (legacy, quản lý chỉ giao cho cấp dưới) + kiểm tra chủ thể còn hoạt động
            var scopeError = await CheckManagementScopeAsync(model.SubjectKind, model.SubjectId, currentUser.UserId);
            if (scopeError != null)
            {
                return Failed(scopeError);
            }

            var subjectError = await CheckSubjectActiveAsync(model.SubjectKind, model.SubjectId);
            if (subjectError != null)
            {
                return Failed(subjectError);
            }

            // Loads every row for the subject and period, whatever its metric or status, so the
            // weight total covers the whole set and not only the Draft rows.
            var assignments = await _assignmentRepository.Query()
                .Where(x => x.SubjectKind == model.SubjectKind && x.SubjectId == model.SubjectId
                    && x.PeriodYear == model.PeriodYear && x.PeriodMonth == model.PeriodMonth)
                .ToListAsync();

            // With no rows, the weight sum would be 0 and the All check would be true, so the
            // empty set is turned away here before it can show a misleading message.
            if (assignments.Count == 0)
            {
                return Failed($"Chủ thể chưa có chỉ tiêu nào trong kỳ {model.PeriodMonth:00}/{model.PeriodYear}");
            }
            if (assignments.Any(x => x.Status == KpiAssignmentStatus.Finalized))
            {
                return Failed("Kỳ này đã chốt — không chuyển trạng thái được");
            }
            // The set needs at least one Draft row to do any work; a set that is all Assigned is
            // reported as done, not treated as success.
            if (assignments.All(x => x.Status == KpiAssignmentStatus.Assigned))
            {
                return Failed("Bộ chỉ tiêu đã ở trạng thái Đã giao");
            }

            var totalWeight = assignments.Sum(x => x.Weight);
            // Decimal weights must add up exactly to 100, with no tolerance. For example, 33.33 +
            // 33.33 + 33.34 passes, while 33.33 × 3 = 99.99 fails and is reported as "thiếu
            // 0.01%".
            if (totalWeight != 100m)
            {
                // legacy KpiManagementService#Assign: "Tổng trọng số phải đạt 100% mới được xác nhận"
                var diff = Math.Abs(100m - totalWeight);
                var direction = totalWeight < 100m ? "thiếu" : "thừa";
                return Failed($"Tổng trọng số hiện là {totalWeight:0.##}%, {direction} {diff:0.##}% so với 100% — bổ sung/điều chỉnh chỉ tiêu rồi mới chuyển Đã giao được");
            }

            foreach (var assignment in assignments.Where(x => x.Status == KpiAssignmentStatus.Draft))
            {
                assignment.Status = KpiAssignmentStatus.Assigned;
                assignment.UpdatedTime = DateTimeOffset.Now;
                assignment.UpdatedBy = currentUser.UserId;
                assignment.UpdatedByUserName = currentUser.UserName;
            }

            // Only rows that are Assigned after the loop are written back; that includes rows that
            // were already Assigned, so they are saved again unchanged. Because Finalized rows
            // stop the method earlier, every row in the set ends up Assigned here.
            await _assignmentRepository.UpdateAsync(assignments.Where(x => x.Status == KpiAssignmentStatus.Assigned));
            return new BaseResult
            {
                Result = Result.Success,
                Message = $"Đã giao bộ {assignments.Count} chỉ tiêu kỳ {model.PeriodMonth:00}/{model.PeriodYear}"
            };
        }

        /// <inheritdoc />
        public async Task<KpiAssignmentSaveResult> CopyFromPreviousPeriod(KpiAssignmentCopyModel model, CurrentUser currentUser)
        {
            if (model.FromPeriodMonth < 1 || model.FromPeriodMonth > 12
                || model.ToPeriodMonth < 1 || model.ToPeriodMonth > 12)
            {
                return SaveFailed("Tháng của kỳ phải từ 1 đến 12");
            }
            // The periods are compared on both year and month, so the same month number in a
            // different year is still a valid target.
            if (model.FromPeriodYear == model.ToPeriodYear && model.FromPeriodMonth == model.ToPeriodMonth)
            {
                return SaveFailed("Kỳ nguồn và kỳ đích phải khác nhau");
            }

            // RULE_SCOPE scope=Copy (legacy, quản lý chỉ giao cho cấp dưới) + kiểm tra chủ thể còn hoạt động
            var scopeError = await CheckManagementScopeAsync(model.SubjectKind, model.SubjectId, currentUser.UserId);
            if (scopeError != null)
            {
                return SaveFailed(scopeError);
            }

            var subjectError = await CheckSubjectActiveAsync(model.SubjectKind, model.SubjectId);
            if (subjectError != null)
            {
                return SaveFailed(subjectError);
            }

            var sourceAssignments = await _assignmentRepository.Query()
                .Where(x => x.SubjectKind == model.SubjectKind && x.SubjectId == model.SubjectId
                    && x.PeriodYear == model.FromPeriodYear && x.PeriodMonth == model.FromPeriodMonth)
                .ToListAsync();

            if (sourceAssignments.Count == 0)
            {
                return SaveFailed($"Chủ thể không có chỉ tiêu nào trong kỳ nguồn {model.FromPeriodMonth:00}/{model.FromPeriodYear}");
            }

            var activeMetricIds = await _metricRepository.Query().Where(m => m.IsActive).Select(m => m.Id).ToListAsync();
            var existingAssignments = await _assignmentRepository.Query()
                .Where(x => x.SubjectKind == model.SubjectKind && x.SubjectId == model.SubjectId
                    && x.PeriodYear == model.ToPeriodYear && x.PeriodMonth == model.ToPeriodMonth)
                .ToListAsync();

            // A single Finalized row anywhere in the target period blocks the whole copy, even
            // when none of the source metrics clash with it.
            if (existingAssignments.Any(x => x.Status == KpiAssignmentStatus.Finalized))
            {
                return SaveFailed($"Kỳ đích {model.ToPeriodMonth:00}/{model.ToPeriodYear} đã chốt — không copy chỉ tiêu vào được");
            }

            var existingMetricIds = existingAssignments.Select(x => x.MetricId).ToList();
            // Each source row goes into exactly one bucket. If a row's metric is already in the
            // target period, it counts as existing even when that metric is now inactive.
            // Otherwise an inactive metric counts as skipped-inactive. Only the remaining rows are
            // copied.
            var skippedExisting = sourceAssignments.Count(x => existingMetricIds.Contains(x.MetricId));
            var skippedInactive = sourceAssignments.Count(x => !existingMetricIds.Contains(x.MetricId) && !activeMetricIds.Contains(x.MetricId));
            var toCopy = sourceAssignments.Where(x => !existingMetricIds.Contains(x.MetricId) && activeMetricIds.Contains(x.MetricId)).ToList();

            foreach (var source in toCopy)
            {
                // The copy keeps the source weight, target and cap, but its Status always restarts
                // at Draft and the current user becomes the assigner, whatever state the source
                // row was in.
                var copy = new KpiAssignment
                {
                    MetricId = source.MetricId,
                    SubjectKind = source.SubjectKind,
                    SubjectId = source.SubjectId,
                    PeriodYear = model.ToPeriodYear,
                    PeriodMonth = model.ToPeriodMonth,
                    TargetValue = source.TargetValue,
                    Weight = source.Weight,
                    CapPercent = source.CapPercent,
                    Status = KpiAssignmentStatus.Draft,
                    AssignedById = currentUser.UserId,
                    Note = source.Note,
                    CreatedTime = DateTimeOffset.Now,
                    CreatedBy = currentUser.UserId,
                    CreatedByUserName = currentUser.UserName,
                    UpdatedTime = DateTimeOffset.Now,
                    UpdatedBy = currentUser.UserId,
                    UpdatedByUserName = currentUser.UserName
                };
                await _assignmentRepository.InsertAsync(copy);
            }

            // The total is read after the inserts, so it covers both the rows that were already in
            // the target period and the rows just copied. That means it can be above 100.
            var totalWeight = await GetTotalWeightAsync(model.SubjectKind, model.SubjectId, model.ToPeriodYear, model.ToPeriodMonth);
            var warnings = new List<string>();
            if (skippedExisting > 0)
            {
                warnings.Add($"bỏ qua {skippedExisting} chỉ tiêu đã có ở kỳ đích");
            }
            if (skippedInactive > 0)
            {
                warnings.Add($"bỏ qua {skippedInactive} chỉ tiêu có chỉ số đã ngừng hoạt động");
            }
            return new KpiAssignmentSaveResult
            {
                Result = Result.Success,
                Message = $"Đã copy {toCopy.Count} chỉ tiêu sang kỳ {model.ToPeriodMonth:00}/{model.ToPeriodYear}"
                    + (warnings.Count > 0 ? " (" + string.Join(", ", warnings) + ")" : ""),
                TotalWeight = totalWeight,
                WeightWarning = totalWeight == 100m ? null : $"Tổng trọng số của chủ thể trong kỳ đích hiện là {totalWeight:0.##}% (phải đủ 100% mới chuyển Đã giao được)"
            };
        }

        /// <summary>RULE_SCOPE legacy cho quản lý: nhân viên phải thuộc đơn vị mình (UserService#Update managementAgencyIds);
        /// đơn vị chỉ giao được cho đơn vị con trực tiếp (AgencyService#Update childIds).</summary>
        private Task<string?> CheckManagementScopeAsync(KpiSubjectKind subjectKind, int subjectId, int currentUserId)
        {
            return _managementScope.CheckAsync(subjectKind, subjectId, currentUserId);
        }

        /// <summary>Thông báo chung cho chủ thể ngoài phần được quản lý (không tiết lộ sự tồn tại).</summary>
        private string OutOfScopeMessage(KpiSubjectKind subjectKind)
        {
            return _managementScope.OutOfScopeMessage(subjectKind);
        }

        /// <summary>Chủ thể phải còn hoạt động: nhân viên nội bộ (UserType=10), đơn vị đang hoạt động.</summary>
        private async Task<string?> CheckSubjectActiveAsync(KpiSubjectKind subjectKind, int subjectId)
        {
            if (subjectKind == KpiSubjectKind.Employee)
            {
                var user = await _userRepository.Query().FirstOrDefaultAsync(u => u.Id == subjectId);
                if (user == null)
                {
                    return "Không tìm thấy nhân viên hoặc nhân viên đã nghỉ việc";
                }
                // Only internal users can be subjects. UserType is the only state checked here, so
                // no separate "left the company" status is looked at.
                if (user.UserType != UserType.InternalUser)
                {
                    return "Chủ thể phải là nhân viên (không giao KPI cho khách hàng/franchise)";
                }
                return null; // UserType là trạng thái cấp tài khoản, không có trạng thái "nghỉ việc" kiểu HR
            }

            // Any kind that is not Employee is treated as Agency. This is sound only because
            // callers either validate the kind first or pass one taken from a stored row.
            var agency = await _agencyRepository.Query().FirstOrDefaultAsync(a => a.Id == subjectId);
            if (agency == null)
            {
                return "Không tìm thấy đơn vị";
            }
            if (agency.Status != AgencyStatus.Active)
            {
                return "Đơn vị không ở trạng thái hoạt động — không giao chỉ tiêu được";
            }
            return null;
        }

        /// <summary>Xác thực input — message đúng nguyên văn legacy KpiManagementService#AssignMetric.</summary>
        private static string? ValidateInput(KpiAssignmentModel model)
        {
            if (!Enum.IsDefined(typeof(KpiSubjectKind), model.SubjectKind))
            {
                return "Loại chủ thể không hợp lệ";
            }
            if (model.PeriodMonth < 1 || model.PeriodMonth > 12)
            {
                return "Tháng của kỳ phải từ 1 đến 12";
            }
            // The period year must be between 2020 and 2100 inclusive. The cap only has to be
            // positive, with no upper limit, so values above 100 are allowed.
            if (model.PeriodYear < 2020 || model.PeriodYear > 2100)
            {
                return "Năm của kỳ không hợp lệ";
            }
            if (model.TargetValue <= 0)
            {
                return "Giá trị mục tiêu phải lớn hơn 0";
            }
            // Each weight must be greater than 0 and at most 100. The total across rows is checked
            // separately, in Assign.
            if (model.Weight <= 0 || model.Weight > 100)
            {
                return "Trọng số phải lớn hơn 0 và không quá 100%";
            }
            if (model.CapPercent <= 0)
            {
                return "Trần % hoàn thành phải lớn hơn 0";
            }
            return null;
        }

        /// <summary>Tổng trọng số của tất cả chỉ tiêu của chủ thể trong kỳ (cảnh báo, không khóa lưu).</summary>
        private async Task<decimal> GetTotalWeightAsync(KpiSubjectKind subjectKind, int subjectId, int periodYear, int periodMonth)
        {
            // The sum is cast to decimal? so that no rows give null rather than an error, and null
            // then becomes 0.
            return (await _assignmentRepository.Query()
                .Where(x => x.SubjectKind == subjectKind && x.SubjectId == subjectId
                    && x.PeriodYear == periodYear && x.PeriodMonth == periodMonth)
                .SumAsync(x => (decimal?)x.Weight)).GetValueOrDefault();
        }

        /// <summary>Enrich tên hiển thị (tên đăng nhập hoặc tên đơn vị theo loại chủ thể; ai giao) sau khi ToSmartTableResultAsync trả item.</summary>
        private async Task FillDisplayNamesAsync(IEnumerable<KpiAssignmentItem> items)
        {
            var list = items.ToList();
            if (list.Count == 0)
            {
                return;
            }

            var employeeIds = list.Where(x => x.SubjectKind == KpiSubjectKind.Employee).Select(x => x.SubjectId).ToList();
            // A single user lookup covers both the employee subjects and the assigners, and
            // Distinct removes the overlap.
            var userIds = list.Select(x => x.AssignedById).Concat(employeeIds).Distinct().ToList();
            var agencyIds = list.Where(x => x.SubjectKind == KpiSubjectKind.Agency).Select(x => x.SubjectId).Distinct().ToList();

            // legacy: IgnoreQueryFilters để vẫn lấy được tên nhân viên/đơn vị đã xoá mềm (A5)
            var userNames = await _userRepository.QueryAll()
                .Where(u => userIds.Contains(u.Id))
                .Select(u => new { u.Id, Name = u.FullName ?? "" })
                .ToDictionaryAsync(u => u.Id, u => u.Name);
            var agencyNames = await _agencyRepository.QueryAll()
                .Where(a => agencyIds.Contains(a.Id))
                .Select(a => new { a.Id, Name = a.Name ?? "" })
                .ToDictionaryAsync(a => a.Id, a => a.Name);

            foreach (var item in list)
            {
                item.SubjectName = item.SubjectKind == KpiSubjectKind.Employee
                    ? userNames.GetValueOrDefault(item.SubjectId, "")
                    : agencyNames.GetValueOrDefault(item.SubjectId, "");
                item.AssignedByName = userNames.GetValueOrDefault(item.AssignedById, "");
            }
        }

        private static string DescribeSubjectKind(KpiSubjectKind kind)
        {
            // Any kind other than Employee is described as an agency.
            return kind == KpiSubjectKind.Employee ? "nhân viên" : "đơn vị";
        }

        // message đúng nguyên văn legacy KpiManagementService — FE hiển thị CommonResult.Message thẳng
        private static BaseResult Failed(string message)
        {
            return new BaseResult { Result = Result.Failed, Message = message };
        }

        private static KpiAssignmentSaveResult SaveFailed(string message)
        {
            return new KpiAssignmentSaveResult { Result = Result.Failed, Message = message };
        }
    }
}
