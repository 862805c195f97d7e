/*
 * Checks whether an article may be published by running rule checks over the snapshot in
 * ContentPublishCheckInput. Check adds seven items in a fixed order: AUTHOR_PROFILE, CHECKER,
 * BRANCH_INFO, SUBJECT_CONSENT, IMAGES, CONTENT_GATE, SELF_SCORE. A rule that does not apply to
 * the page type passes. Missing collects "Label: Detail" for each failed item, and Ready is true
 * only when none failed. A null input gives Ready false and no items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    public class ContentPublishCheckInput
    {
        public int ArticleId { get; set; }
        public ContentArticleStatus Status { get; set; }
        public ContentPageType PageType { get; set; }
        /// <summary>
        /// Counts as an assigned author only when it is greater than 0.
        /// </summary>
        public int? AuthorId { get; set; }
        public string AuthorName { get; set; }
        /// <summary>Hồ sơ công khai của tác giả; null/rỗng nghĩa là chưa đủ điều kiện.</summary>
        public string AuthorProfileUrl { get; set; }
        public int? CheckerId { get; set; }
        /// <summary>Brief của bài; null nếu chưa có.</summary>
        public ContentArticleBriefModel Brief { get; set; }
        public bool PublishWithoutImages { get; set; }
        public string PublishWithoutImagesReason { get; set; }
        /// <summary>
        /// Must not be null, because Check enumerates it without a null test.
        /// </summary>
        public IReadOnlyList<ContentImageItemSnapshot> Images { get; set; } = new List<ContentImageItemSnapshot>();
        /// <summary>Tổng điểm tự chấm (thang 100).</summary>
        public int SelfScoreTotal { get; set; }
        /// <summary>Ghi chú của người duyệt nếu cố ý bỏ qua ngưỡng chấm điểm an toàn.</summary>
        public string OverrideNote { get; set; }
        /// <summary>
        /// A null result, or a null Errors list, is treated as having no errors.
        /// </summary>
        public ContentStoreValidationResult GateResult { get; set; }
    }

    /// <summary>
    /// An image with Decision XoaBo is left out of the image checks entirely. Status DaDuyet counts
    /// as already reviewed.
    /// </summary>
    public class ContentImageItemSnapshot
    {
        public int Id { get; set; }
        public int OrderNo { get; set; }
        public ContentImageRole Role { get; set; }
        public ContentImageDecision Decision { get; set; }
        public ContentImageStatus Status { get; set; }
    }

    public class PublishPreconditionChecker : IPublishPreconditionChecker
    {
        /// <summary>
        /// SELF_SCORE passes when the total is at least this value or OverrideNote is not blank.
        /// For example, 79 with no note fails.
        /// </summary>
        public const int MinSelfScore = 80;

        /// <summary>
        /// Page types that need a checker who is not the author. All other types pass CHECKER.
        /// </summary>
        private static readonly HashSet<ContentPageType> CanNguoiKiemTra = new HashSet<ContentPageType>
        {
            ContentPageType.HowToGuideFullArticle,
            ContentPageType.NewsArticle,
            ContentPageType.TheoryAndServiceStoryArticle,
            ContentPageType.TheoryAndPolicyArticle,
            ContentPageType.BranchLocatorPage
        };

        public ContentPublishCheckModel Check(ContentPublishCheckInput input)
        {
            var result = new ContentPublishCheckModel();
            if (input == null)
            {
                result.Ready = false;
                return result;
            }
            result.ArticleId = input.ArticleId;
            result.Status = input.Status;
            result.StatusStr = EnumHelper.GetDescription(input.Status);

            var hasAuthor = input.AuthorId.HasValue && input.AuthorId.Value > 0;
            // A profile URL counts only when an author is assigned.
            var hasAuthorProfile = hasAuthor && !string.IsNullOrWhiteSpace(input.AuthorProfileUrl);
            Add(result, "AUTHOR_PROFILE", "Tác giả có hồ sơ công khai",
                hasAuthorProfile,
                hasAuthorProfile
                    ? string.Empty
                    : !hasAuthor
                        ? "Chưa gán tác giả cho bài"
                        : $"Tác giả \"{input.AuthorName}\" chưa có đường dẫn hồ sơ (ProfileUrl)");

            var needChecker = CanNguoiKiemTra.Contains(input.PageType);
            // CheckerId 5 with AuthorId 5 fails with the "same as author" message. CheckerId 5
            // with no AuthorId passes, because 5 is not equal to null.
            var hasSeparatedChecker = !needChecker || (input.CheckerId.HasValue && input.CheckerId.Value > 0
                && input.CheckerId != input.AuthorId);
            Add(result, "CHECKER", "Có người kiểm tra khác tác giả",
                hasSeparatedChecker,
                hasSeparatedChecker
                    ? string.Empty
                    : input.CheckerId.HasValue && input.CheckerId.Value > 0
                        ? "Người kiểm tra đang trùng tác giả"
                        : $"Loại trang \"{EnumHelper.GetDescription(input.PageType)}\" bắt buộc có người kiểm tra");

            // A null Brief leaves branch null, so a branch page reports all three fields as
            // missing.
            var branch = input.Brief?.Branch;
            var isBranch = input.PageType == ContentPageType.BranchLocatorPage;
            var missingBranchInfo = new List<string>();
            if (isBranch)
            {
                if (string.IsNullOrWhiteSpace(branch?.Address)) missingBranchInfo.Add("địa chỉ");
                if (string.IsNullOrWhiteSpace(branch?.Phone)) missingBranchInfo.Add("điện thoại");
                if (string.IsNullOrWhiteSpace(branch?.OpeningHours)) missingBranchInfo.Add("giờ mở cửa");
            }
            // The detail text is always built, but Add discards it when the check passes.
            Add(result, "BRANCH_INFO", "Tin bưu cục có đủ thông tin bưu cục",
                !isBranch || missingBranchInfo.Count == 0,
                $"Thiếu {string.Join(", ", missingBranchInfo)} trong brief.branch");

            var requiresSubjectConsent = input.PageType == ContentPageType.CustomerStoryArticle
                || input.PageType == ContentPageType.InterviewArticle;
            // Requires an explicit true, so a null Brief or a null SubjectConsent fails.
            Add(result, "SUBJECT_CONSENT", "Nhân vật đã đồng ý xuất hiện",
                !requiresSubjectConsent || input.Brief?.SubjectConsent == true,
                $"Loại trang \"{EnumHelper.GetDescription(input.PageType)}\" cần brief.subject_consent = true");

            // Images still waiting for review, ordered by OrderNo so the message lists block
            // numbers in order.
            var reviewableImages = input.Images
                .Where(i => i.Decision != ContentImageDecision.XoaBo && i.Status != ContentImageStatus.DaDuyet)
                .OrderBy(i => i.OrderNo).ToList();
            // False when there are no images or every image is XoaBo.
            var hasUsableAssets = input.Images.Any(i => i.Decision != ContentImageDecision.XoaBo);
            var explicitNoImages = input.PublishWithoutImages
                && !string.IsNullOrWhiteSpace(input.PublishWithoutImagesReason);
            // With usable images, the check passes if none are pending or the no-images flag has a
            // reason. With no usable images, it passes only with the flag and a reason. Example:
            // three images, one XoaBo, one DaDuyet and one pending leave a count of 1, so the
            // check fails.
            var allImagesReviewed = hasUsableAssets
                ? reviewableImages.Count == 0 | explicitNoImages
                : explicitNoImages;
            Add(result, "IMAGES", "Bộ ảnh đã duyệt xong",
                allImagesReviewed,
                hasUsableAssets
                    ? input.PublishWithoutImages
                        ? "Đã bật đăng không ảnh nhưng chưa ghi lý do (PublishWithoutImagesReason)"
                        : $"Còn {reviewableImages.Count} ảnh chưa duyệt (khối {string.Join(", ", reviewableImages.Take(5).Select(i => "#" + i.OrderNo))})"
                    : "Bài không có ảnh nào — bật \"đăng không ảnh\" kèm lý do nếu cố ý đăng như vậy");

            // Only the first three errors are quoted in the detail.
            var gate = input.GateResult?.Errors ?? new List<ContentStoreIssue>();
            Add(result, "CONTENT_GATE", "Nội dung qua cổng chặn",
                gate.Count == 0,
                $"{gate.Count} vi phạm: {string.Join("; ", gate.Take(3).Select(e => e.ToString()))}");

            Add(result, "SELF_SCORE", $"Điểm tự chấm ≥ {MinSelfScore}",
                input.SelfScoreTotal >= MinSelfScore || !string.IsNullOrWhiteSpace(input.OverrideNote),
                $"Điểm {input.SelfScoreTotal}/{MinSelfScore} và chưa có ghi chú bỏ qua (OverrideNote)");

            // Built from the items after all seven rules have been added.
            result.Missing = result.Checks.Where(c => !c.Passed).Select(c => c.Label + ": " + c.Detail).ToList();
            result.Ready = result.Missing.Count == 0;
            return result;
        }

        /// <summary>
        /// Always appends one item; Detail is empty when the check passes.
        /// </summary>
        private static void Add(ContentPublishCheckModel result, string rule, string label, bool passed, string detail)
        {
            result.Checks.Add(new ContentPublishCheckItemModel
            {
                Rule = rule,
                Label = label,
                Passed = passed,
                Detail = passed ? string.Empty : detail
            });
        }
    }
}
