using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.InternalNews;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

/// <summary>Phân tích & kiểm tra đối tượng của bài — đăng & sửa cùng quy tắc.</summary>
public static class InternalNewsAudienceRules
{
    public const int MaxAudiences = 50;

    /// <summary>
    /// Chuẩn hoá danh sách đối tượng người nhập gửi lên: bỏ dòng rỗng/trùng, bỏ đích
    /// khi đối tượng là cả công ty, chỉ giữ "gồm đơn vị con" cho đối tượng là đơn vị.
    /// Trả lỗi nếu vượt giới hạn.
    /// </summary>
    public static (List<InternalNewsAudienceModel> Rows, string Error) Normalize(
        IEnumerable<InternalNewsAudienceModel>? input)
    {
        var rows = new List<InternalNewsAudienceModel>();
        foreach (var a in input ?? [])
        {
            if (a is null) continue;
            // Rejects undefined kind values early; rows gathered so far are still returned
            // alongside the error, so callers must check Error before using Rows.
            if (!Enum.IsDefined(a.Kind)) return (rows, $"Loại đối tượng '{(int)a.Kind}' không hợp lệ.");
            var row = new InternalNewsAudienceModel
            {
                Kind = a.Kind,
                TargetId = a.Kind == InternalNewsAudienceKind.CompanyWide ? null : a.TargetId,
                IncludeChildren = a.Kind == InternalNewsAudienceKind.Agency && a.IncludeChildren,
            };
            // CompanyWide was given a null TargetId above, so only the other kinds need a positive
            // target; zero or negative counts as not chosen.
            if (row.Kind != InternalNewsAudienceKind.CompanyWide && row.TargetId is null or <= 0)
                return (rows, $"Đối tượng '{row.Kind.GetDescription()}' chưa chọn cụ thể.");
            // For AgencyType the TargetId holds an AgencyType enum value, not an agency id, so it
            // is checked against that enum.
            if (row.Kind == InternalNewsAudienceKind.AgencyType
                && !Enum.IsDefined(typeof(AgencyType), (int)row.TargetId!))
                return (rows, $"Loại đơn vị '{row.TargetId}' không hợp lệ.");
            // Duplicates are judged on all three fields after normalising, so the same agency with
            // and without children stays as two rows.
            if (!rows.Any(r => r.Kind == row.Kind && r.TargetId == row.TargetId
                               && r.IncludeChildren == row.IncludeChildren))
                rows.Add(row);
        }
        // The limit is checked after de-duplication, so repeated input rows do not count toward
        // the 50.
        return rows.Count > MaxAudiences
            ? (rows, $"Tối đa {MaxAudiences} dòng đối tượng cho một bài.")
            : (rows, null);
    }

    /// <summary>
    /// PHẠM VI ĐƯỢC ĐĂNG: người đăng chỉ đăng cho đơn vị mình quản lý (gồm đơn vị con
    /// nếu mình đứng tên quản lý nó) và người thuộc các đơn vị đó. Đối tượng mức
    /// công ty chỉ dành cho người đăng mức công ty.
    /// </summary>
    public static AudienceCheck CheckScope(IEnumerable<InternalNewsAudienceModel> audiences,
        InternalNewsAudienceScope audienceScope, PublisherScope scope,
        IReadOnlyDictionary<int, int?> targetUserAgencyIds)
    {
        // KIỂM TRA QUYỀN TRƯỚC MỌI THỨ — kể cả bài đi cho cả công ty.
        if (!scope.CanManage)
            return new AudienceCheck("Bạn chưa được cấp quyền đăng bài lên bảng tin.");
        // Company-level publishers skip both the per-row checks and the forced scope check below.
        if (scope.CanPublishAll) return AudienceCheck.Ok;

        foreach (var a in audiences)
            switch (a.Kind)
            {
                // Order matters: this guard must precede the plain Agency case, which would
                // otherwise accept an included-children row the poster may not extend.
                case InternalNewsAudienceKind.Agency
                    when a.TargetId is int agencyId && scope.ManageableAgencyIds.Contains(agencyId)
                         && a.IncludeChildren && !scope.CanIncludeChildren(agencyId):
                    return new AudienceCheck(
                        "\"Gồm đơn vị con\" chỉ chọn được cho đơn vị bạn đứng tên quản lý — đơn vị bạn chỉ làm việc ở thì chọn riêng nó.");
                case InternalNewsAudienceKind.Agency
                    when a.TargetId is int a2 && scope.ManageableAgencyIds.Contains(a2):
                    break;
                // Reached when the agency is null or outside ManageableAgencyIds.
                case InternalNewsAudienceKind.Agency:
                    return new AudienceCheck("Bạn chỉ đăng được cho đơn vị mình quản lý và đơn vị con của nó.");
                // A user passes only if the lookup has the user and the agency is non-null and
                // manageable; a user missing from targetUserAgencyIds is rejected.
                case InternalNewsAudienceKind.User
                    when a.TargetId is int u
                         && targetUserAgencyIds.TryGetValue(u, out var uid) && uid is int id
                         && scope.ManageableAgencyIds.Contains(id):
                    break;
                case InternalNewsAudienceKind.User:
                    return new AudienceCheck("Bạn chỉ đăng được cho người thuộc đơn vị mình quản lý.");
                // Covers AgencyType, CompanyWide and any other kind, so these always fail for
                // non-company posters.
                default:
                    // Loại đơn vị "mọi X" hay cả công ty lôi ĐƠN VỊ NGOÀI mình vào bài —
                    // chỉ người phạm vi công ty mới được.
                    return new AudienceCheck(
                        $"Đối tượng '{a.Kind.GetDescription()}' chỉ dành cho người đăng mức công ty (Nhân sự, Ban giám đốc).");
            }

        // Người đăng đơn vị có phạm vi bị ép theo loại đơn vị mình quản lý thì phạm vi
        // bài phải đúng phạm vi đó.
        if (scope.ForcedAudienceScope is { } forced && audienceScope != forced)
            return new AudienceCheck(forced == InternalNewsAudienceScope.AllIncludingFranchise
                ? "Bài của bưu cục nhượng quyền luôn để phạm vi \"Gồm cả bưu cục nhượng quyền\" — bài đi trong bưu cục của bạn."
                : "Đơn vị bạn quản lý không có bưu cục nhượng quyền — bài chỉ để được phạm vi \"Chỉ nhân viên FENLELIX\".");
        // An empty audience list passes this check.
        return AudienceCheck.Ok;
    }

    /// <summary>
    /// Phạm vi bắt buộc cho người đăng đơn vị, theo loại các đơn vị mình quản lý,
    /// hoặc null khi được tuỳ chọn (người đăng mức công ty, hoặc quản lý cả đơn vị
    /// FENLELIX lẫn đơn vị nhượng quyền).
    /// </summary>
    public static InternalNewsAudienceScope? ForcedAudienceScope(bool canPublishAll,
        IEnumerable<AgencyType?> manageableAgencyTypes)
    {
        // "Ép" phạm vi chỉ áp cho người đăng đơn vị.
        if (canPublishAll) return null;
        // Null types are dropped, so a poster managing only untyped agencies gets neither flag and
        // falls through to StaffOnly.
        var managed = manageableAgencyTypes.Where(t => t.HasValue).ToList();
        var hasFenlelix = managed.Any(t => InternalNewsVisibilityResolver.IsLadaAgency(t));
        var hasFranchise = managed.Any(t => !InternalNewsVisibilityResolver.IsLadaAgency(t));
        // Managing both kinds leaves the scope to the poster's choice.
        if (hasFenlelix && hasFranchise) return null;
        return hasFranchise ? InternalNewsAudienceScope.AllIncludingFranchise
                            : InternalNewsAudienceScope.StaffOnly;
    }

    /// <summary>
    /// Trả lỗi khi bài để phạm vi "chỉ nhân viên FENLELIX" mà đối tượng lại nhắm tới phía
    /// nhượng quyền: chọn đích danh đơn vị nhượng quyền, loại đơn vị nhượng quyền,
    /// hoặc người của bưu cục nhượng quyền.
    /// </summary>
    public static string CheckAudienceScope(IEnumerable<InternalNewsAudienceModel> audiences,
        InternalNewsAudienceScope audienceScope, AudienceTargetFacts facts)
    {
        // Franchise targets are only a problem under the staff-only scope.
        if (audienceScope == InternalNewsAudienceScope.AllIncludingFranchise) return null;

        foreach (var a in audiences)
        {
            string hit;
            switch (a.Kind)
            {
                // An agency missing from facts.Agencies is not flagged here.
                case InternalNewsAudienceKind.Agency
                    when a.TargetId is int agencyId && facts.Agencies.TryGetValue(agencyId, out var info)
                         && !InternalNewsVisibilityResolver.IsLadaAgency(info.Type):
                    hit = $"\"{info.Name}\" là bưu cục nhượng quyền nên không ai ở đó nhận được bài";
                    break;
                // Normalize has already ensured typeId is a defined AgencyType.
                case InternalNewsAudienceKind.AgencyType
                    when a.TargetId is int typeId
                         && !InternalNewsVisibilityResolver.IsLadaAgency((AgencyType)typeId):
                    hit = @"""Mọi bưu cục nhượng quyền"" chỉ gồm người phía nhượng quyền nên không ai nhận được bài";
                    break;
                // Only users listed in facts.FranchiseUsers are flagged; the value is the display
                // name used in the message.
                case InternalNewsAudienceKind.User
                    when a.TargetId is int userId && facts.FranchiseUsers.TryGetValue(userId, out var who):
                    hit = $"\"{who}\" là người của bưu cục nhượng quyền nên sẽ không nhận được bài";
                    break;
                default:
                    hit = null;
                    break;
            }
            // Stops at the first offending row, so only one problem is reported per call.
            if (hit is not null)
                return $"Bài đang để phạm vi \"Chỉ nhân viên FENLELIX\" — {hit}. "
                       + @"Chọn phạm vi ""Gồm cả bưu cục nhượng quyền"", hoặc bỏ đối tượng này.";
        }
        return null;
    }

    public static List<InternalNewsAudienceModel> ToModels(
        IEnumerable<InternalNewsAudience> rows) =>
        rows.Select(r => new InternalNewsAudienceModel
        {
            Kind = r.Kind, TargetId = r.TargetId, IncludeChildren = r.IncludeChildren,
        }).ToList();

    /// <summary>
    /// postId defaults to 0 so rows can be built before the post has an id.
    /// </summary>
    public static List<InternalNewsAudience> ToRows(
        IEnumerable<InternalNewsAudienceModel> audiences, int postId = 0) =>
        audiences.Select(a => new InternalNewsAudience
        {
            PostId = postId, Kind = a.Kind, TargetId = a.TargetId,
            IncludeChildren = a.IncludeChildren,
        }).ToList();
}
