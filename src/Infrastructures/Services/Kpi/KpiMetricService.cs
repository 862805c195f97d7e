/*
 * Manages KPI metric definitions: filtered paged search, lookup by id, validated create or update,
 * and soft delete. Writes go only through the metric repository, while the assignment repository
 * is only queried to see whether any assignment still references a metric. Such a reference locks
 * the metric's code and subject kind and blocks its deletion. For Calculated metrics the engine
 * service confirms that the source code is registered before saving. Validation failures come back
 * as a failed BaseResult from Failed instead of being thrown.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Lada.Framework.Data.Domains.Kpi;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi;

public class KpiMetricService : IKpiMetricService
{
    private readonly IRepository<KpiMetric> _metricRepository;
    private readonly IRepository<KpiAssignment> _assignmentRepository;
    private readonly IKpiEngineService _engineService;

    public KpiMetricService(
        IRepository<KpiMetric> metricRepository,
        IRepository<KpiAssignment> assignmentRepository,
        IKpiEngineService engineService)
    {
        _metricRepository = metricRepository;
        _assignmentRepository = assignmentRepository;
        _engineService = engineService;
    }

    /// <summary>
    /// Each filter is applied only when its value is non-null, so an absent PredicateObject returns
    /// every metric the repository query yields.
    /// </summary>
    public async Task<SmartTableResult<DTO.Items.Kpi.KpiMetricItem>> Search(SmartTableParam param)
    {
        var query = _metricRepository.Query();

        if (param.Search?.PredicateObject is { } searchVals)
        {
            if (searchVals.Keyword != null)
            {
                string keyword = searchVals.Keyword;
                // The keyword is trimmed and lowered once, and both columns are lowered in the
                // query, so "  ABC " matches a code such as "xabcY".
                keyword = keyword.Trim().ToLower();
                query = query.Where(x =>
                    x.Code.ToLower().Contains(keyword) ||
                    x.Name.ToLower().Contains(keyword));
            }

            if (searchVals.ApplicableTo != null)
            {
                KpiSubjectKind applicableTo = searchVals.ApplicableTo;
                query = query.Where(x => x.ApplicableTo == applicableTo);
            }

            if (searchVals.SourceType != null)
            {
                KpiSourceType sourceType = searchVals.SourceType;
                query = query.Where(x => x.SourceType == sourceType);
            }

            if (searchVals.IsActive != null)
            {
                bool isActive = searchVals.IsActive;
                query = query.Where(x => x.IsActive == isActive);
            }
        }

        // Any sort the caller sent is replaced, so results always come newest-created first.
        param.Sort = new Sort { Predicate = "CreatedTime", Reverse = true };
        return await query.ToSmartTableResultAsync(param, x => x.ToItem());
    }

    public async Task<KpiMetricModel?> GetById(int id)
    {
        var entity = await _metricRepository.Query().FirstOrDefaultAsync(x => x.Id == id);
        return entity?.ToModel();
    }

    public async Task<BaseResult> CreateOrUpdate(KpiMetricModel model, CurrentUser currentUser)
    {
        // Normalising before validation makes a whitespace-only code or name fail the empty checks
        // below, and turns a blank SourceCode into null.
        model.Code = model.Code?.Trim() ?? string.Empty;
        model.Name = model.Name?.Trim() ?? string.Empty;
        model.SourceCode = string.IsNullOrWhiteSpace(model.SourceCode) ? null : model.SourceCode.Trim();

        if (string.IsNullOrWhiteSpace(model.Code)) return Failed("Mã chỉ số không được để trống");
        if (string.IsNullOrWhiteSpace(model.Name)) return Failed("Tên chỉ số không được để trống");
        // Enum.IsDefined rejects integers cast into the enum that match no declared member, for
        // example 99 for Direction.
        if (!Enum.IsDefined(typeof(KpiDirection), model.Direction)) return Failed("Chiều đánh giá không hợp lệ");
        if (!Enum.IsDefined(typeof(KpiSubjectKind), model.ApplicableTo)) return Failed("Loại chủ thể áp dụng không hợp lệ");
        if (!Enum.IsDefined(typeof(KpiSourceType), model.SourceType)) return Failed("Nguồn dữ liệu không hợp lệ");

        if (model.SourceType == KpiSourceType.Calculated)
        {
            if (string.IsNullOrWhiteSpace(model.SourceCode))
                return Failed("Chỉ số tự động phải có mã nguồn dữ liệu (SourceCode)");
            // A Calculated metric is saved only if the engine already has a registered source
            // code, so values can later be computed for it.
            if (!_engineService.IsSourceCodeRegistered(model.SourceCode))
                return Failed($"Mã nguồn dữ liệu '{model.SourceCode}' chưa có chương trình tính giá trị thực, không dùng được");
        }
        else
        {
            // Non-calculated metrics never keep a source code, even if the client sent one.
            model.SourceCode = null;
        }

        // Excluding the metric's own id lets an update keep its current code. On create the id is
        // presumably 0, so every stored row counts toward the duplicate check.
        var dupe = await _metricRepository.Query().AnyAsync(x => x.Code == model.Code && x.Id != model.Id);
        if (dupe) return Failed($"Mã chỉ số '{model.Code}' đã tồn tại");

        if (model.Id > 0)
        {
            var entity = await _metricRepository.Query().FirstOrDefaultAsync(x => x.Id == model.Id);
            if (entity == null) return Failed("Không tìm thấy chỉ số cần cập nhật");

            var hasAssignments = await _assignmentRepository.Query().AnyAsync(a => a.MetricId == entity.Id);
            // With assignments present, changing Name, Unit or IsActive still succeeds, but
            // changing Code or ApplicableTo fails here before any field is written.
            if (hasAssignments && (entity.Code != model.Code || entity.ApplicableTo != model.ApplicableTo))
                return Failed("Chỉ số đã có chỉ tiêu tham chiếu — không đổi được mã và loại chủ thể áp dụng");

            entity.Code = model.Code;
            entity.Name = model.Name;
            // Unit is trimmed here rather than with the other fields above, and null becomes an
            // empty string; the insert branch repeats this.
            entity.Unit = model.Unit?.Trim() ?? string.Empty;
            entity.Direction = model.Direction;
            entity.ApplicableTo = model.ApplicableTo;
            entity.SourceType = model.SourceType;
            entity.SourceCode = model.SourceCode;
            entity.IsActive = model.IsActive;
            entity.UpdatedTime = DateTimeOffset.Now;
            entity.UpdatedBy = currentUser.UserId;
            entity.UpdatedByUserName = currentUser.UserName;

            await _metricRepository.UpdateAsync(entity);
            return new BaseResult { Result = Result.Success, Message = "Cập nhật chỉ số thành công" };
        }
        else
        {
            // The mapped entity's audit fields are overwritten, and both created and updated
            // values are set to the current user and time.
            var newEntity = model.ToEntity();
            newEntity.Unit = model.Unit?.Trim() ?? string.Empty;
            newEntity.CreatedTime = DateTimeOffset.Now;
            newEntity.CreatedBy = currentUser.UserId;
            newEntity.CreatedByUserName = currentUser.UserName;
            newEntity.UpdatedTime = DateTimeOffset.Now;
            newEntity.UpdatedBy = currentUser.UserId;
            newEntity.UpdatedByUserName = currentUser.UserName;

            await _metricRepository.InsertAsync(newEntity);
            return new BaseResult { Result = Result.Success, Message = "Tạo chỉ số thành công" };
        }
    }

    public async Task<BaseResult> Delete(int id, CurrentUser currentUser)
    {
        var entity = await _metricRepository.Query().FirstOrDefaultAsync(x => x.Id == id);
        if (entity == null) return Failed("Không tìm thấy chỉ số cần xoá");

        // A metric referenced by any assignment cannot be removed; the message directs the user to
        // deactivate it instead.
        var hasAssignments = await _assignmentRepository.Query().AnyAsync(a => a.MetricId == id);
        if (hasAssignments)
            return Failed("Chỉ số đã có chỉ tiêu tham chiếu — không xoá được, hãy tắt trạng thái hoạt động");

        // The row is flagged as deleted and saved through UpdateAsync, not removed, and the update
        // audit fields record who deleted it.
        entity.IsDeleted = true;
        entity.UpdatedTime = DateTimeOffset.Now;
        entity.UpdatedBy = currentUser.UserId;
        entity.UpdatedByUserName = currentUser.UserName;

        await _metricRepository.UpdateAsync(entity);
        return new BaseResult { Result = Result.Success, Message = "Xoá chỉ số thành công" };
    }

    /// <summary>
    /// Central builder for every failure result returned by this service.
    /// </summary>
    private static BaseResult Failed(string message) => new() { Result = Result.Failed, Message = message };
}
