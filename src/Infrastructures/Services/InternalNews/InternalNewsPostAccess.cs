using Lada.Framework.Data.Domains.InternalNews;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

/// <summary>
/// Danh tính người thao tác (UserId, UserName).
/// </summary>
public sealed record InternalNewsActor(int UserId, string UserName);

/// <summary>
/// Ranh giới quyền cho bài báo nội bộ.
/// </summary>
public static class InternalNewsPostAccess
{
    /// <summary>
    /// Sửa/xoá/lấy nội dung/báo cáo/hiệu lực tiếp nhận/xếp bài.
    /// Reviewer và Admin xếp bài được sửa mọi bài; NguoiDang chỉ sửa bài mình đứng tên
    /// (§4.5 giữ nguyên, §4.9 tách người đăng khỏi người duyệt).
    /// </summary>
    public static bool CanManagePost(InternalNewsPost post, PublisherScope scope) =>
        scope.CanManage && (scope.CanPublishAll || post.AuthorId == scope.UserId);
}

/// <summary>
/// Chia danh sách UserId (đã loại trùng) thành các lô sao cho chuỗi nối các UserId
/// bằng một ký tự phân cách không vượt quá maxChars ký tự.
/// </summary>
public static class InternalNewsNotifyBatches
{
    public const int MaxScopeValueChars = 1000;

    /// <summary>
    /// Duplicates are removed first, so a repeated id never lands twice, even across different
    /// batches.
    /// </summary>
    public static List<List<int>> Split(IEnumerable<int> userIds, int maxChars = MaxScopeValueChars)
    {
        var batches = new List<List<int>>();
        var current = new List<int>();
        var used    = 0;

        foreach (var userId in userIds.Distinct())
        {
            // Cost of adding an id: its digit count plus one separator, except for the first id in
            // a batch. Example: ids 12 and 345 cost 2 + 4 = 6 chars for "12,345".
            var addition = userId.ToString().Length + (current.Count > 0 ? 1 : 0);
            // A batch is closed only when it is non-empty, so a single id longer than maxChars
            // still forms its own batch instead of looping.
            if (current.Count > 0 && used + addition > maxChars)
            {
                batches.Add(current);
                current = new List<int>();
                // The new batch starts with no separator, so the cost is recomputed without the
                // extra character.
                addition = userId.ToString().Length;
                used = 0;
            }

            current.Add(userId);
            used += addition;
        }

        // The last, partly filled batch is added here; empty input gives an empty list.
        if (current.Count > 0)
        {
            batches.Add(current);
        }

        return batches;
    }
}
