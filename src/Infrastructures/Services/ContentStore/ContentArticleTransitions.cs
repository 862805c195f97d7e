namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;

/// <summary>Bảng chuyển trạng thái hợp lệ – dùng chung giữa service và validator.</summary>
public static class ContentArticleTransitions
{
    /// <summary>
    /// Missing keys mean a final state: AllowedFrom returns an empty list for any status not listed
    /// here. AgreedToPost lists itself, so a move from it to itself passes IsAllowed. Posted to
    /// ReadyToPost is allowed here but is left out of ManualTargetsFrom by IsUpdateOnly.
    /// </summary>
    public static readonly IReadOnlyDictionary<ContentArticleStatus, IReadOnlyList<ContentArticleStatus>> Allowed =
        new Dictionary<ContentArticleStatus, IReadOnlyList<ContentArticleStatus>>
        {
            [ContentArticleStatus.Draft] =
            [
                ContentArticleStatus.Reviewing, ContentArticleStatus.NeedsApproval, ContentArticleStatus.AgreedToPost,
                ContentArticleStatus.Rejected, ContentArticleStatus.Scoring
            ],
            [ContentArticleStatus.Reviewing] =
            [
                ContentArticleStatus.Draft, ContentArticleStatus.NeedsApproval, ContentArticleStatus.AgreedToPost,
                ContentArticleStatus.Rejected, ContentArticleStatus.Scoring
            ],
            [ContentArticleStatus.Scoring] =
            [
                ContentArticleStatus.Draft, ContentArticleStatus.Reviewing, ContentArticleStatus.NeedsApproval,
                ContentArticleStatus.AgreedToPost, ContentArticleStatus.Rejected
            ],
            [ContentArticleStatus.NeedsApproval] =
            [
                ContentArticleStatus.PendingApproval, ContentArticleStatus.ReadyToPost, ContentArticleStatus.Rejected
            ],
            [ContentArticleStatus.PendingApproval] =
            [
                ContentArticleStatus.NeedsApproval, ContentArticleStatus.ReadyToPost, ContentArticleStatus.Rejected
            ],
            [ContentArticleStatus.AgreedToPost] =
            [
                ContentArticleStatus.AgreedToPost, ContentArticleStatus.Rejected
            ],
            [ContentArticleStatus.ReadyToPost] =
            [
                ContentArticleStatus.PendingApproval, ContentArticleStatus.Posted, ContentArticleStatus.Rejected
            ],
            [ContentArticleStatus.Posted] =
            [
                ContentArticleStatus.Rejected, ContentArticleStatus.ReadyToPost
            ],
            [ContentArticleStatus.Rejected] = [ContentArticleStatus.Draft],
        };

    /// <summary>Các đích không được đặt tay.</summary>
    public static readonly IReadOnlyList<ContentArticleStatus> ManualTargetsNotAllowed = [];

    /// <summary>Trạng thái chỉ đi tiếp qua hành động duyệt, không chọn tay.</summary>
    public static bool IsApprovalOnlySource(ContentArticleStatus from) => from == ContentArticleStatus.Reviewing;

    /// <summary>
    /// Chuyển “chỉ cập nhật”: từ <see cref="ContentArticleStatus.Posted"/> sang <see cref="ContentArticleStatus.ReadyToPost"/>.
    /// </summary>
    public static bool IsUpdateOnly(ContentArticleStatus from, ContentArticleStatus to)
        => from == ContentArticleStatus.Posted && to == ContentArticleStatus.ReadyToPost;

    /// <summary>Đích hợp lệ từ một trạng thái (không có mục → trạng thái cuối).</summary>
    public static IReadOnlyList<ContentArticleStatus> AllowedFrom(ContentArticleStatus from) =>
        Allowed.TryGetValue(from, out var to) ? to : [];

    /// <summary>
    /// Covers every allowed move, including Posted to ReadyToPost and any move out of Reviewing.
    /// Use ManualTargetsFrom for the ones a user may pick by hand.
    /// </summary>
    public static bool IsAllowed(ContentArticleStatus from, ContentArticleStatus to) => AllowedFrom(from).Contains(to);

    /// <summary>
    /// Đích được đặt tay từ một trạng thái: bỏ các đích trong <see cref="ManualTargetsNotAllowed"/> và chuyển
    /// “chỉ cập nhật”; trạng thái chỉ đi tiếp qua hành động duyệt thì không có đích nào.
    /// </summary>
    public static IReadOnlyList<ContentArticleStatus> ManualTargetsFrom(ContentArticleStatus from) =>
        IsApprovalOnlySource(from) ? [] :
        AllowedFrom(from).Where(to => !ManualTargetsNotAllowed.Contains(to) && !IsUpdateOnly(from, to)).ToList();

    /// <summary>Liệt kê trạng thái theo tên tiếng Việt + tên enum, đủ cho người dùng đọc.</summary>
    public static string Describe(IEnumerable<ContentArticleStatus> statuses)
    {
        // Each entry reads as the description followed by the enum name in brackets, e.g.
        // "<description> (Draft)".
        var danh_sách = statuses.Select(s => $"{s.GetDescription()} ({s})").ToList();

        return danh_sách.Count == 0 ? "không còn đích nào (trạng thái cuối)" : string.Join(", ", danh_sách);
    }

    /// <summary>Quyết định trạng thái khởi tạo theo kết quả tự chấm (cổng chặn, tổng điểm, verdict).</summary>
    public static ContentArticleStatus InitialStatus(bool? gatePassed, int total, ContentSelfScoreVerdict? verdict,
        out string? reason)
    {
        // Only an explicit false fails here; a null gate result falls through to the score checks.
        if (gatePassed == false)
        {
            reason = "Tự chấm: chưa qua cổng chặn (gate_passed = false)";
            return ContentArticleStatus.Rejected;
        }

        // The threshold is inclusive: a total of 69 gives Rejected and 70 goes on. The gate check
        // runs first, so a failed gate gives the gate reason even when the total is also low.
        if (total < 70)
        {
            reason = $"Tự chấm: tổng {total} < {70}";
            return ContentArticleStatus.Rejected;
        }

        // Hold sends an article that passed the gate and the score to NeedsApproval. A null
        // verdict, or any verdict other than Hold, goes on to ReadyToPost.
        if (verdict == ContentSelfScoreVerdict.Hold)
        {
            reason = "Tự chấm: verdict = hold";
            return ContentArticleStatus.NeedsApproval;
        }

        // The reason is only set when the article is held or rejected; a caller can treat null as
        // a clean pass.
        reason = null;
        return ContentArticleStatus.ReadyToPost;
    }
}
