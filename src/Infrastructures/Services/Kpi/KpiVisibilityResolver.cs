using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi;

/// <summary>
/// Quy tắc hiển thị dashboard KPI: dựa trên vai trò (Founder / Kpi.ViewAll / KpiAssignment.Search),
/// quản lý trực tiếp, cấp dưới trực tiếp và các chi nhánh do người dùng quản lý.
/// </summary>
public class KpiVisibilityResolver : IKpiVisibilityResolver
{
    /// Cờ Founder = quyền quản trị — được xem mọi KPI và đọc KPI.
    private const string RoleFounder = "Founder";
    /// Cờ quyền xem toàn bộ KPI.
    private const string RoleViewAll = "Kpi.ViewAll";
    /// Cờ quyền tra cứu giao KPI.
    private const string RoleAssignmentSearch = "KpiAssignment.Search";

    private readonly IRepository<Agency> _agencyRepository;
    private readonly IRepository<UserPreference> _userPreferenceRepository;
    private readonly IUserRoleResolver _roleResolver;

    public KpiVisibilityResolver(
        IRepository<Agency> agencyRepository,
        IRepository<UserPreference> userPreferenceRepository,
        IUserRoleResolver roleResolver)
    {
        _agencyRepository = agencyRepository;
        _userPreferenceRepository = userPreferenceRepository;
        _roleResolver = roleResolver;
    }

    /// <inheritdoc />
    public async Task<bool> IsFounderAsync(int userId)
    {
        // Each check fetches roles afresh, so asking two questions costs two role lookups.
        var roles = await _roleResolver.GetRolesAsync(userId);
        return roles.Contains(RoleFounder);
    }

    /// <inheritdoc />
    public async Task<bool> CanViewAllAsync(int userId)
    {
        var roles = await _roleResolver.GetRolesAsync(userId);
        // Founder alone satisfies this and CanReadKpiAsync; Kpi.ViewAll does not grant reading,
        // and KpiAssignment.Search does not grant viewing all.
        return roles.Contains(RoleFounder) || roles.Contains(RoleViewAll);
    }

    /// <inheritdoc />
    public async Task<bool> CanReadKpiAsync(int userId)
    {
        var roles = await _roleResolver.GetRolesAsync(userId);
        return roles.Contains(RoleFounder) || roles.Contains(RoleAssignmentSearch);
    }

    /// <inheritdoc />
    public async Task<int?> GetDirectManagerIdAsync(int userId) =>
        await _userPreferenceRepository.Query()
            .Where(p => p.UserId == userId)
            .Select(p => p.ManagerId)
            .FirstOrDefaultAsync();

    /// <inheritdoc />
    /// Chỉ lấy nhân sự có MANAGER TRỰC TIẾP là người này, cộng thêm chính người này. Không lấy đệ quy.
    public async Task<List<int>> GetVisibleUserIdsAsync(int userId)
    {
        // One level only: a report's own reports are not included. The caller is appended even
        // with no reports, so the list is never empty.
        var directReports = await _userPreferenceRepository.Query()
            .Where(p => p.ManagerId == userId)
            .Select(p => p.UserId)
            .ToListAsync();
        directReports.Add(userId);
        return directReports;
    }

    /// <inheritdoc />
    /// Lấy chi nhánh do người này quản lý trực tiếp (Agency.ManagerId = userId) VÀ các chi nhánh con
    /// trực tiếp của chúng (Agency.ParentId IN (...)). Không lấy đệ quy sâu.
    public async Task<List<int>> GetVisibleAgencyIdsAsync(int userId)
    {
        // Returns early so a user managing no branch gets an empty list without a second query.
        var managedIds = await _agencyRepository.Query()
            .Where(a => a.ManagerId == userId)
            .Select(a => a.Id)
            .ToListAsync();
        if (managedIds.Count == 0) { return managedIds; }

        var childIds = await _agencyRepository.Query()
            .Where(a => managedIds.Contains(a.ParentId))
            .Select(a => a.Id)
            .ToListAsync();
        // Union removes duplicates, such as a managed branch that is also the child of another
        // managed branch; grandchildren are not included.
        return managedIds.Union(childIds).ToList();
    }
}
