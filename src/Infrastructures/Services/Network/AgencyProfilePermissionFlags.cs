using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>Khu vực admin bưu cục mà scope được vào.</summary>
public sealed record AgencyProfileNavFlags(
    bool CanSearch,            // mở danh sách
    bool CanViewDetail,        // xem chi tiết
    bool CanCreateProfile,
    bool CanReport,
    bool CanBulkExceptions,
    bool CanSetStatus = false,         // mở modal đổi trạng thái
    bool CanOpenAgencyAdmin = false,   // đủ role trang bưu cục?
    bool CanOpenCoverage = false,      // đủ role trang địa bàn?
    bool CanExportReport = false,      // bấm Xuất Excel?
    bool CanViewChangeRequests = false, // thấy Tab duyệt yêu cầu?
    bool CanReviewChangeRequests = false); // được Duyệt/Từ chối?

/// <summary>
/// Pure C#: quyền per scope (rút gọn giao diện — luôn khoá thật ở handler).
/// </summary>
public static class AgencyProfilePermissionFlags
{
    /// <summary>Cờ điều hướng khu vực admin theo scope.</summary>
    public static AgencyProfileNavFlags Nav(AgencyProfileScope scope)
    {
        // A None scope gets every flag false, whatever roles it carries.
        if (scope.Kind == AgencyProfileScopeKind.None)
            return new AgencyProfileNavFlags(false, false, false, false, false, false, false, false, false, false, false);
        // Argument order follows the record's positional parameters; a reorder there silently
        // swaps flags here.
        return new AgencyProfileNavFlags(
            scope.HasRole("AgencyProfile.Search") || scope.HasRole("AgencyProfile.ManageOwn"),
            scope.HasRole("AgencyProfile.Get") || scope.HasRole("AgencyProfile.ManageOwn"),
            scope.HasRole("AgencyProfile.Update"),
            scope.HasRole("AgencyProfile.Report") || scope.IsOwnBranchManager,
            AgencyProfileFieldPolicy.CanWrite(AgencyFieldGroup.Media, scope),
            scope.HasRole("AgencyProfile.SetStatus"),
            AgencyAdminPageRoles.All(scope.HasRole),
            CoveragePageRoles.All(scope.HasRole),
            scope.HasRole("AgencyProfile.Export") || scope.IsOwnBranchManager,
            scope.HasRole("AgencyProfile.ChangeRequestReview") || scope.IsOwnBranchManager, // thấy Tab
            CanReview(scope));
    }

    /// <summary>Được duyệt/từ chối yêu cầu: chỉ scope toàn mạng có role ChangeRequestReview.</summary>
    public static bool CanReview(AgencyProfileScope scope)
    {
        // Only network-wide scope may review, so a branch manager with the role still cannot
        // review.
        return scope.Kind == AgencyProfileScopeKind.All
            && scope.HasRole("AgencyProfile.ChangeRequestReview");
    }

    /// <summary>Quyền của scope trên một bưu cục ở trạng thái cho trước.</summary>
    public static AgencyProfilePermissions ForProfile(AgencyProfileScope scope, AgencyPublishStatus status)
    {
        var p = new AgencyProfilePermissions();
        // A None scope returns the defaults: empty lists and all false.
        if (scope.Kind == AgencyProfileScopeKind.None)
            return p;
        var canEditGroups = AgencyProfileFieldPolicy.Allowed(scope);
        p.CanEditGroups = canEditGroups.ToList();
        // Only targets the status machine allows from the current status; closing needs Close, any
        // other target needs SetStatus.
        p.CanSetStatus = AgencyProfileStatusMachine.TargetsFrom(status)
            .Where(to => to == AgencyPublishStatus.Closed
                ? scope.HasRole("AgencyProfile.Close")
                : scope.HasRole("AgencyProfile.SetStatus"))
            .ToList();
        p.CanReopen = scope.HasRole("AgencyProfile.Reopen") && AgencyProfileStatusMachine.CanReopen(status);
        p.CanChangeSlug = scope.HasRole("AgencyProfile.ChangeSlug");
        p.CanUploadMedia = AgencyProfileFieldPolicy.CanUploadMedia(scope);
        p.CanSelfApproveUpload = AgencyProfileFieldPolicy.CanSelfApproveUpload(scope);
        p.CanReorderGallery = AgencyProfileFieldPolicy.CanReorderMedia(AgencyMediaRole.Gallery, scope);
        p.CanApproveMedia = scope.HasRole("AgencyProfile.MediaApprove");
        p.CanReviewChangeRequest = CanReview(scope);
        p.CanProposeGroups = AgencyProfileFieldPolicy.Proposable(scope).ToList();
        p.CanViewVersions = scope.HasRole("AgencyProfile.Versions");
        p.CanRestore = scope.HasRole("AgencyProfile.Restore");
        return p;
    }

    /// <summary>Role cần cho trang bưu cục: cây + danh sách.</summary>
    public static readonly string[] AgencyAdminPageRoles = ["Agency.GetTree", "Agency.Search"];
    /// <summary>Role cần cho trang địa bàn.</summary>
    public static readonly string[] CoveragePageRoles =
        ["AgencyLocation.GetAvailableLocationsTree", "AgencyLocation.GetAgencyCoverage",
         "AgencyLocation.AddLocation", "AgencyLocation.RemoveLocation"];
}
