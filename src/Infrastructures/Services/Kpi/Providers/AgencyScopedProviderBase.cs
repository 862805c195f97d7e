using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers;

/// <summary>
/// Base cho Provider chạy ở phạm vi Agency (AppliesTo=Agency). Dùng danh sách chi nhánh
/// trong ngữ cảnh (KpiActualContext.ChildAgencyIds) nếu có; nếu không, tự dò phạm vi
/// bằng cách ủy nhiệm sang IKpiAgencyScopeResolver.
/// </summary>
public abstract class AgencyScopedProviderBase : IKpiActualProvider
{
    private readonly IKpiAgencyScopeResolver _scopeResolver;

    public abstract string Code { get; }
    public KpiSubjectKind AppliesTo => KpiSubjectKind.Agency;
    public abstract Task<KpiActualResult> GetActualAsync(KpiActualContext context);

    protected AgencyScopedProviderBase(IKpiAgencyScopeResolver scopeResolver)
    {
        _scopeResolver = scopeResolver;
    }

    /// <summary>
    /// Danh sách Agency ID trong phạm vi duyệt. Ưu tiên ChildAgencyIds (bỏ id không dương, khử trùng,
    /// sắp xếp); chỉ tự dò khi context.ChildAgencyIds rỗng.
    /// </summary>
    protected async Task<IReadOnlyList<int>> ResolveScopeAsync(KpiActualContext context)
    {
        // A non-empty ChildAgencyIds takes precedence even if the filter below leaves nothing,
        // e.g. {0, -1} yields an empty scope and the resolver is not asked.
        if (context.ChildAgencyIds != null && context.ChildAgencyIds.Count > 0)
        {
            // Duplicates and non-positive ids are dropped and the rest sorted, e.g. {5, 2, 5, 0}
            // becomes {2, 5}.
            return context.ChildAgencyIds.Where(id => id > 0).Distinct().OrderBy(id => id).ToList();
        }
        return await _scopeResolver.ResolveScopeAsync(context.SubjectId);
    }
}
