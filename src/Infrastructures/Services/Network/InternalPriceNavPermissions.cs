namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>Quyền điều hướng bảng giá nội bộ. Vai trò Founder được mọi quyền.</summary>
public static class InternalPriceNavPermissions
{
    public const string Founder = "Founder";
    public const string Manage = "InternalPrice.Manage";
    public const string Approve = "InternalPrice.Approve";
    public const string View = "InternalPrice.View";
    /// <summary>Vai trò quản trị bảng giá: soạn hoặc duyệt.</summary>
    public const string AdminRoles = Manage + "," + Approve;

    /// <summary>Vai trò được xem bảng giá đang áp dụng: xem, soạn hoặc duyệt.</summary>
    public const string ApplicableRoles = View + "," + Manage + "," + Approve;

    /// <summary>
    /// Role names are compared with the collection's own Contains, so case sensitivity follows the
    /// collection passed in.
    /// </summary>
    public static InternalPriceNavFlags Resolve(IReadOnlyCollection<string>? roles)
    {
        // Null or empty roles yield all flags false.
        if (roles is null || roles.Count == 0)
            return new InternalPriceNavFlags(false, false, false, false);
        // Founder short-circuits every other flag to true, whatever other roles are present.
        var isFounder = roles.Contains(Founder);
        return new InternalPriceNavFlags(
            IsFounder: isFounder,
            CanManage: isFounder || roles.Contains(Manage),
            CanApprove: isFounder || roles.Contains(Approve),
            HasViewRole: isFounder || roles.Contains(View));
    }
}

/// <param name="HasViewRole">Có <see cref="InternalPriceNavPermissions.View"/> (Founder = luôn true).</param>
public sealed record InternalPriceNavFlags(bool IsFounder, bool CanManage, bool CanApprove, bool HasViewRole)
{
    /// <summary>Soạn (Manage) hoặc duyệt (Approve).</summary>
    public bool CanSeeAll => CanManage || CanApprove;
}
