using System;
using System.Collections.Generic;
using System.Linq;
using Soldevel.BackEnd.Infrastructures.Services.Finance;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports;

/// <summary>
/// Tập id hợp lệ đã parse từ đầu vào. Không bao giờ mang nguyên chuỗi CSV đưa vào SQL.
/// </summary>
public sealed class OrderRevenueIdScope
{
    /// <summary>Khi false phải dừng truy vấn và trả kết quả rỗng/0.</summary>
    public bool CanRead => Ids.Count > 0;

    public IReadOnlyList<int> Ids { get; private init; } = Array.Empty<int>();

    public string ToCsv()
    {
        return string.Join(",", Ids);
    }

    public bool Contains(int id)
    {
        return Ids.Contains(id);
    }

    public static OrderRevenueIdScope Blocked()
    {
        return new OrderRevenueIdScope { Ids = Array.Empty<int>() };
    }

    public static OrderRevenueIdScope Of(IEnumerable<int> ids)
    {
        return new OrderRevenueIdScope
        {
            Ids = ids.Where(id => id > 0).Distinct().OrderBy(id => id).ToList()
        };
    }
}

/// <summary>
/// Phạm vi kỹ thuật cho nhóm dữ liệu theo kinh doanh/sản phẩm.
/// </summary>
public sealed class OrderRevenueTeamScope
{
    /// <summary>Quyền xem nhóm kinh doanh; chưa chắc có users trong scope.</summary>
    public bool CanRead { get; private init; }

    /// <summary>Id sale hợp lệ trong phạm vi, dạng CSV.</summary>
    public string SaleIdsCsv { get; private init; } = string.Empty;

    /// <summary>
    /// Null when no team was chosen; otherwise the single requested manager id, which may be -1.
    /// </summary>
    public string? ManagerIdsCsv { get; private init; }

    public bool IncludeUnassigned { get; private init; }

    internal static OrderRevenueTeamScope Blocked()
    {
        // Default values leave CanRead false and SaleIdsCsv empty.
        return new OrderRevenueTeamScope();
    }

    internal static OrderRevenueTeamScope Of(
        OrderRevenueIdScope sales,
        int? managerId,
        bool includeUnassigned)
    {
        return new OrderRevenueTeamScope
        {
            CanRead = true,
            SaleIdsCsv = sales.ToCsv(),
            ManagerIdsCsv = managerId.HasValue ? managerId.Value.ToString() : null,
            IncludeUnassigned = includeUnassigned
        };
    }
}

/// <summary>Quyền cục bộ + cây hiện tại của agency tại thời điểm query chạy.</summary>
public sealed record OrderRevenueAgencyFacts(
    bool Unrestricted,
    IReadOnlyCollection<int> AllAgencyIds,
    IReadOnlyCollection<int> ManagedAgencyIds,
    IReadOnlyCollection<int> RegionAgencyIds);

public readonly record struct OrderRevenueAgencyNode(int Id, int ParentId);

/// <summary>
/// Chính sách phạm vi cho các lát tiền đơn hàng.
///
/// File này chỉ làm việc trên id/facts đã được service lấy từ DB nên có test nhanh mà
/// không cần SQL Server. Id không hợp lệ hoặc lựa chọn ngoài scope luôn cho kết quả rỗng.
/// </summary>
public static class OrderRevenueDimensionScope
{
    /// <summary>
    /// Sentinel chọn nhóm nhân sự không có quản lí; chỉ người xem không giới hạn mới dùng được.
    /// </summary>
    public const int NoSaleGroupId = -1;

    /// <summary>
    /// Unrestricted=true (Admin/Root): AllAgencyIds trừ RegionAgencyIds.
    /// Unrestricted=false: chỉ ManagedAgencyIds.
    /// </summary>
    public static OrderRevenueIdScope ResolveAgencies(OrderRevenueAgencyFacts facts)
    {
        if (facts == null)
        {
            return OrderRevenueIdScope.Blocked();
        }

        var raw = facts.Unrestricted ? facts.AllAgencyIds : facts.ManagedAgencyIds;
        // An empty source blocks outright instead of going through Of, which would give the same
        // empty scope.
        if (raw == null || raw.Count == 0)
        {
            return OrderRevenueIdScope.Blocked();
        }

        var regions = facts.RegionAgencyIds ?? Array.Empty<int>();
        // Region agencies are removed for unrestricted viewers only; a restricted viewer keeps every
        // managed agency. Example: regions [7] turn all [4,7] into [4], managed [4,7] stay [4,7].
        return OrderRevenueIdScope.Of(facts.Unrestricted ? raw.Where(id => !regions.Contains(id)) : raw);
    }

    /// <summary>Bộ lọc AgencyId chỉ được trỏ vào codomain sẵn có; có thì thu nhỏ, không có thì trả rỗng.</summary>
    public static OrderRevenueIdScope NarrowAgencies(
        OrderRevenueIdScope scope,
        IReadOnlyCollection<int>? requestedAgencyIds)
    {
        if (scope == null || !scope.CanRead)
        {
            return OrderRevenueIdScope.Blocked();
        }

        // Null means no filter was chosen, so the whole scope is kept.
        if (requestedAgencyIds == null)
        {
            return scope;
        }

        // Requested ids outside the scope are silently dropped; if none survive, CanRead is false
        // and the caller must return empty. An empty list narrows to nothing, unlike null.
        return OrderRevenueIdScope.Of(requestedAgencyIds.Where(scope.Contains));
    }

    /// <summary>Agency null là lát "chưa có đại lí"; chỉ root/full view mới thấy.</summary>
    public static bool IncludeUnassignedAgencies(bool unrestricted, IReadOnlyCollection<int>? requestedAgencyIds)
    {
        // Only an unrestricted viewer with no agency filter sees orders with no agency; any
        // filter, even an empty one, hides them.
        return unrestricted && requestedAgencyIds == null;
    }

    /// <summary>Cây cục bộ, chống self-parent và parent-cycle.</summary>
    public static IReadOnlyList<int> Descendants(int rootId, IReadOnlyCollection<OrderRevenueAgencyNode> tree)
    {
        if (rootId <= 0)
        {
            return Array.Empty<int>();
        }

        // Self-parent rows are dropped here, and the included set below stops a parent cycle from
        // looping, so each id is emitted once. Example: nodes (2,1),(3,2),(1,3) from root 1 give
        // [1,2,3].
        var childrenByParent = (tree ?? Array.Empty<OrderRevenueAgencyNode>())
            .Where(n => n.Id != n.ParentId)
            .ToLookup(n => n.ParentId, n => n.Id);

        // The root is returned even when the tree has no node for it, so a valid id always yields
        // at least itself. Order is breadth-first from the root.
        var result = new List<int> { rootId };
        var included = new HashSet<int> { rootId };
        var pending = new Queue<int>();
        pending.Enqueue(rootId);

        while (pending.Count > 0)
        {
            foreach (var child in childrenByParent[pending.Dequeue()])
            {
                if (included.Add(child))
                {
                    result.Add(child);
                    pending.Enqueue(child);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Không giới hạn thì lấy toàn bộ user id; ngược lại chỉ nhân sự được phép xem.
    /// </summary>
    public static OrderRevenueIdScope ResolveSales(
        ReconciliationVisibility? visibility,
        IReadOnlyCollection<int>? allUserIds)
    {
        if (visibility == null || visibility.IsEmpty)
        {
            return OrderRevenueIdScope.Blocked();
        }

        if (!visibility.Unrestricted)
        {
            return OrderRevenueIdScope.Of(visibility.VisibleStaffIds);
        }

        // A null user list gives an empty, blocked scope even for an unrestricted viewer.
        return OrderRevenueIdScope.Of(allUserIds ?? Array.Empty<int>());
    }

    /// <summary>
    /// Null giữ tất cả nhóm xem được; -1 giữ nhân sự không quản lí; id dương giữ đúng
    /// quản lí đó. Chọn nhóm ngoài scope hoặc nhóm rỗng giữ ánh xạ rỗng.
    /// </summary>
    public static OrderRevenueTeamScope NarrowTeam(
        OrderRevenueIdScope sales,
        IReadOnlyDictionary<int, int>? managerOfSale,
        int? requestedManagerId,
        bool unrestricted)
    {
        if (sales == null || !sales.CanRead)
        {
            return OrderRevenueTeamScope.Blocked();
        }

        // Null or any value below -1 means no team filter; only unrestricted viewers also get the
        // unassigned slice. Positive ids and -1 go on to the narrowing below.
        if (!requestedManagerId.HasValue || requestedManagerId.Value < NoSaleGroupId)
        {
            return OrderRevenueTeamScope.Of(sales, null, unrestricted);
        }

        var managerId = requestedManagerId.Value;
        if (managerId == NoSaleGroupId)
        {
            // Không unrestricted thì lát rỗng ở kết luận sẽ block chứ không show cả chi nhánh.
            return unrestricted
                ? OrderRevenueTeamScope.Of(sales, managerId, includeUnassigned: true)
                : OrderRevenueTeamScope.Blocked();
        }

        // Staff absent from the map, or mapped to a non-positive id, count as manager 0, so a
        // positive requested id never matches them. When no sale matches, the team is blocked
        // rather than widened to the whole scope.
        var matched = OrderRevenueIdScope.Of(sales.Ids.Where(id => ManagerOf(managerOfSale, id) == managerId));
        return matched.CanRead
            ? OrderRevenueTeamScope.Of(matched, managerId, includeUnassigned: false)
            : OrderRevenueTeamScope.Blocked();
    }

    /// <summary>Danh sách nhóm của các sale trong phạm vi. Staff không có quản lí gom vào 0.</summary>
    public static IReadOnlyList<int> ManagersInScope(
        OrderRevenueIdScope sales,
        IReadOnlyDictionary<int, int>? managerOfSale)
    {
        if (sales == null || !sales.CanRead)
        {
            return Array.Empty<int>();
        }

        // Staff without a manager collapse into a single 0 entry. Example: managers {5:9, 6:0},
        // sales [5,6,8] gives [0,9].
        return sales.Ids
            .Select(id => ManagerOf(managerOfSale, id))
            .Distinct()
            .OrderBy(id => id)
            .ToList();
    }

    private static int ManagerOf(IReadOnlyDictionary<int, int>? managerOfSale, int saleId)
    {
        return managerOfSale != null
            && managerOfSale.TryGetValue(saleId, out var managerId)
            && managerId > 0
            ? managerId
            : 0;
    }
}

/// <summary>Một cột cố định khi xuất Excel: nhãn cột và hàm lấy giá trị.</summary>
public sealed record OrderRevenueExcelColumn<T>(string Header, Func<T, object?> Value);
