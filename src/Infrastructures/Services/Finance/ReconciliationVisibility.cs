using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance;

/// <summary>
/// Phạm vi người được xem/đối soát một giao dịch ngân hàng.
/// </summary>
public sealed class ReconciliationVisibility
{
    /// <summary>true ⇒ Founder hoặc Kế toán: xem được mọi giao dịch (không lọc theo nhân sự).</summary>
    public bool Unrestricted { get; private init; }

    /// <summary>Danh sách staffId được thấy khi không unrestricted.</summary>
    public IReadOnlyList<int> VisibleStaffIds { get; private init; } = Array.Empty<int>();

    /// <summary>Không cấp ai cả (userId ≤ 0, …).</summary>
    public bool IsEmpty => !Unrestricted && VisibleStaffIds.Count == 0;

    /// <summary>
    /// Unlimited has an empty staff list; callers must check Unrestricted before VisibleStaffIds.
    /// </summary>
    public static ReconciliationVisibility Unlimited() => new() { Unrestricted = true };

    public static ReconciliationVisibility None() => new();

    public static ReconciliationVisibility Of(IEnumerable<int> staffIds)
    {
        // Drops non-positive ids, removes duplicates and sorts ascending, so { 5, 0, 3, 5 } gives
        // [3, 5].
        return new ReconciliationVisibility
        {
            VisibleStaffIds = staffIds.Where(id => id > 0).Distinct().OrderBy(id => id).ToList()
        };
    }

    /// <summary>
    /// Hẹp phạm vi theo bộ lọc "nhân viên" trên UI. Người không toàn quyền chỉ lọc được trong
    /// phạm vi vốn có (đặt lọc ngoài phạm vi trả rỗng, không rơi về mặc định unrestricted).
    /// </summary>
    public ReconciliationVisibility Narrow(int staffId)
    {
        // A filter of zero or less means no staff filter, so the scope stays unchanged.
        if (staffId <= 0) return this;
        // A positive filter on an unrestricted scope becomes exactly that one staff member; on a
        // restricted scope it keeps the id only if it is already visible, otherwise the result is
        // empty rather than falling back to everything.
        return Unrestricted ? Of(new[] { staffId }) : Of(VisibleStaffIds.Where(id => id == staffId));
    }
}

public class ReconciliationVisibilityResolver : IReconciliationVisibilityResolver
{
    private const string RoleFounder = "Founder";
    private const string RoleAccountant = "Accountant";
    private const int MaxDoSauCayQuanLy = 10;

    private readonly IUserRoleResolver _roleResolver;
    private readonly IAgencyService _agencyService;
    private readonly IRepository<UserPreference> _userPreferenceRepository;
    private readonly IRepository<Agency> _agencyRepository;
    private readonly IUserRepository<User> _userRepository;

    public ReconciliationVisibilityResolver(
        IUserRoleResolver roleResolver,
        IAgencyService agencyService,
        IRepository<UserPreference> userPreferenceRepository,
        IRepository<Agency> agencyRepository,
        IUserRepository<User> userRepository)
    {
        _roleResolver = roleResolver;
        _agencyService = agencyService;
        _userPreferenceRepository = userPreferenceRepository;
        _agencyRepository = agencyRepository;
        _userRepository = userRepository;
    }

    public async Task<ReconciliationVisibility> ResolveAsync(int userId)
    {
        // Non-positive user ids get no visibility at all.
        if (userId <= 0)
        {
            return ReconciliationVisibility.None();
        }

        // Founder / Kế toán: cho thấy mọi giao dịch.
        var roles = await _roleResolver.GetRolesAsync(userId) ?? new List<string>();
        // Role names match case-insensitively; a null role list counts as no roles.
        if (roles.Any(r =>
                r.Equals(RoleFounder, StringComparison.OrdinalIgnoreCase) ||
                r.Equals(RoleAccountant, StringComparison.OrdinalIgnoreCase)))
        {
            return ReconciliationVisibility.Unlimited();
        }

        // The user always sees their own transactions, and the set removes overlap between the
        // management tree and branch staff.
        var staffIds = new HashSet<int> { userId };

        // 1. Toàn bộ cây cấp dưới theo manager_id (BFS, chống vòng lặp + chặn độ sâu).
        foreach (var id in await LayCapDuoiTheoCayQuanLyAsync(userId))
        {
            staffIds.Add(id);
        }

        // 2. Nhân sự thuộc chi nhánh (cắm rễ) mà user đang quản lý.
        foreach (var id in await LayNhanSuCacChiNhanhMinhQuanLyAsync(userId))
        {
            staffIds.Add(id);
        }

        return ReconciliationVisibility.Of(staffIds);
    }

    /// <summary>BFS xuống theo manager_id: vòng 1 = user_preferences.manager_id = userId,
    /// vòng k+1 = manager_id thuộc tập vừa tìm.</summary>
    private async Task<List<int>> LayCapDuoiTheoCayQuanLyAsync(int userId)
    {
        var ketQua = new HashSet<int>();
        var tangHienTai = new List<int> { userId };
        var daDuyet = new HashSet<int> { userId };
        var doSau = 0;

        // Stops after MaxDoSauCayQuanLy levels even if deeper subordinates exist, so a chain of 12
        // reports down sees only the first 10.
        while (doSau < MaxDoSauCayQuanLy && tangHienTai.Count > 0)
        {
            var tangTiep = await _userPreferenceRepository.Query()
                .Where(p => p.ManagerId.HasValue && tangHienTai.Contains(p.ManagerId.Value))
                .Select(p => p.UserId)
                .Distinct()
                .ToListAsync();

            // daDuyet.Add returns false for ids already seen, so a cycle in manager_id cannot
            // re-enqueue anyone and each user is expanded at most once; the next level holds only
            // new ids.
            tangHienTai = tangTiep.Where(id => id > 0 && daDuyet.Add(id)).ToList();
            foreach (var id in tangHienTai)
            {
                ketQua.Add(id);
            }

            doSau++;
        }

        return ketQua.ToList();
    }

    /// <summary>Chi nhánh (cắm rễ) mà user là người quản lý ⇒ toàn bộ nhân sự thuộc chi nhánh
    /// đó CỘNG chi nhánh thuộc cây rễ (descendants). Map theo User.AgencyId.</summary>
    private async Task<List<int>> LayNhanSuCacChiNhanhMinhQuanLyAsync(int userId)
    {
        // LÀ QUẢN LÝ CHI NHÁNH = agencies.manager_id.
        var chiNhanhCuaMinh = await _agencyRepository.Query()
            .Where(a => a.ManagerId == userId)
            .Select(a => a.Id)
            .ToListAsync();

        // No managed branch means no branch staff, so the user query is skipped.
        if (chiNhanhCuaMinh.Count == 0)
        {
            return new List<int>();
        }

        var chiNhanhTrongPhamVi = new HashSet<int>();
        foreach (var agencyId in chiNhanhCuaMinh)
        {
            // Each managed branch expands to itself plus its sub-branches; a branch reachable from
            // two managed roots is counted once.
            foreach (var d in await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId))
            {
                chiNhanhTrongPhamVi.Add(d);
            }
        }

        // Staff without an AgencyId are never included through branches.
        var staffIds = await _userRepository.Query()
            .Where(u => u.AgencyId.HasValue && chiNhanhTrongPhamVi.Contains(u.AgencyId.Value))
            .Select(u => u.Id)
            .ToListAsync();

        return staffIds;
    }
}
