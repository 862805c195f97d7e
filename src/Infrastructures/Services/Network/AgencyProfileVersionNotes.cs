/*
 * Produces short Vietnamese notes that describe profile edits, keyed by action name. Known actions
 * map to fixed labels, while unknown actions fall back to the action name itself. Updates and
 * status changes get notes built from enum descriptions.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public static class AgencyProfileVersionNotes
{
    /// <summary>
    /// Keys are compared ordinally, so an action name must match exactly, including case.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Labels = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Update"] = "Sửa hồ sơ",
        ["SetStatus"] = "Đổi trạng thái công bố",
        ["Reopen"] = "Mở lại hồ sơ về Nháp",
        ["UpsertHours"] = "Sửa giờ làm việc",
        ["UpsertHourException"] = "Thêm/sửa ngoại lệ giờ",
        ["RemoveHourException"] = "Gỡ ngoại lệ giờ",
        ["SetRoutes"] = "Sửa tuyến",
        ["UpsertStaff"] = "Thêm/sửa nhân sự",
        ["DeleteStaff"] = "Gỡ nhân sự",
        ["ReorderStaff"] = "Sắp xếp nhân sự",
        ["UploadMedia"] = "Tải ảnh lên",
        ["UpdateMedia"] = "Sửa thông tin ảnh",
        ["DeleteMedia"] = "Gỡ ảnh",
        ["ReorderMedia"] = "Sắp xếp ảnh",
        ["ApproveMedia"] = "Duyệt ảnh",
        ["UnapproveMedia"] = "Bỏ duyệt ảnh",
        ["ChangeSlug"] = "Đổi đường dẫn",
        ["Restore"] = "Khôi phục phiên bản cũ",
    };

    /// <summary>
    /// The cast succeeds because the dictionary's key collection implements IReadOnlyCollection.
    /// </summary>
    public static IReadOnlyCollection<string> KnownActions => (IReadOnlyCollection<string>)Labels.Keys;

    public static string Default(string action) => Labels.TryGetValue(action, out var note) ? note : action;

    public static string ForUpdate(IEnumerable<AgencyFieldGroup> groups)
    {
        // Duplicate groups are dropped and the rest are ordered by numeric value, so the note does
        // not depend on input order. An empty input falls back to the generic Update label.
        var cover = groups.Distinct().OrderBy(g => (int)g).Select(g => g.GetDescription()).ToList();
        return cover.Count > 0 ? "Sửa: " + string.Join("; ", cover) : Labels["Update"];
    }

    /// <summary>
    /// A value outside the enum, such as a cast integer, gets the generic status label instead of a
    /// description.
    /// </summary>
    public static string ForStatus(AgencyPublishStatus target)
        => Enum.IsDefined(target) ? $"Chuyển sang «{target.GetDescription()}»" : Labels["SetStatus"];
}
