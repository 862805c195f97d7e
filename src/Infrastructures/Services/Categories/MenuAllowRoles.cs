using Lada.Framework.Data.Domains.Categories;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories;

/// <summary>
/// Sidebar menu의 allow_roles 해석.
///
/// allow_roles는 콤마 구분 role **이름**(예 `"Admin,Developer,HR"`)을 담는다. 사용자에게 배정된
/// roles 중 허가 목록과 일치하는 role의 가장 앞선 위치를 사용자 rank 로 정한다. 위치는 배정
/// roles 의 **리스트 순서**로 정하며, 이름을 알파벳순으로 재정렬하지 않는다.
///
/// 일치하는 role이 없으면 숨김.
/// allow_roles가 NULL이거나 비면 사용자 rank -1 로 일치 → 모든 사용자에게 보인다.
/// </summary>
public static class MenuAllowRoles
{
    /// <summary>사용자에게 이 allow_roles를 가진 메뉴가 열리는지.</summary>
    public static bool IsOpenTo(string? allowRoles, IEnumerable<string> userRoles)
        => Rank(allowRoles, RolePositions(userRoles)) is not null;

    /// <summary>주어진 메뉴 목록에서 사용자에게 보이는 메뉴만 남겨 rank 순서대로 반환.</summary>
    public static List<Menu> VisibleTo(IEnumerable<Menu> menus, IEnumerable<string> userRoles)
    {
        var positions = RolePositions(userRoles);
        // OrderBy is stable, so menus with equal rank keep their input order.
        return [.. menus
            .Select(m => (Menu: m, Rank: Rank(m.AllowRoles, positions)))
            .Where(x => x.Rank is not null)
            .OrderBy(x => x.Rank)
            .Select(x => x.Menu)];
    }

    /// <summary>배정된 roles → (role 이름 → 위치). 위치는 배정 roles 의 리스트 순서.</summary>
    private static Dictionary<string, int> RolePositions(IEnumerable<string> userRoles)
    {
        // Role names match case-sensitively, both here and against allow_roles tokens.
        var positions = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var raw in userRoles ?? Enumerable.Empty<string>())
        {
            // Duplicates keep their first position, and blanks take no position, so ["A"," ","B"]
            // gives A=0 and B=1.
            var role = raw?.Trim();
            if (!string.IsNullOrEmpty(role))
                positions.TryAdd(role, positions.Count);
        }

        return positions;
    }

    /// <summary>
    /// allow_roles에서 배정된 roles와 일치하는 가장 앞선(작은) 위치. NULL/빈 값 = 전 권한(-1).
    /// 일치하는 배정 role이 없으면 null(숨김).
    /// </summary>
    private static int? Rank(string? allowRoles, Dictionary<string, int> rolePositions)
    {
        // An empty or null allow_roles ranks -1, ahead of every role match. A whitespace-only
        // value is not empty, so its split yields no tokens and the menu is hidden from everyone.
        if (string.IsNullOrEmpty(allowRoles))
            return -1; // allow_roles IS NULL → 기본값(전 권한). 사용자 rank -1 로 일치.

        int? best = null;
        foreach (var token in allowRoles.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // With userRoles ["HR","Admin"] and allow_roles "Admin,HR", the rank is 0 because HR
            // comes first in the user's list.
            if (rolePositions.TryGetValue(token, out var pos) && (best is null || pos < best))
                best = pos;
        }

        return best;
    }
}
