using Lada.Framework.Data.Domains.InternalNews;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews
{
    /// <summary>
    /// نسخهٔ مورد انتظار یک پست: وضعیت و زمان آخرین به‌روزرسانی.
    /// </summary>
    public sealed record InternalNewsPostVersion(
        InternalNewsStatus Status, DateTimeOffset? UpdatedTime)
    {
        /// <summary>نسخهٔ متناظر وضعیت و زمان به‌روزرسانی فعلی پست.</summary>
        public static InternalNewsPostVersion Of(InternalNewsPost post) =>
            new(post.Status, post.UpdatedTime);
    }

    /// <summary>
    /// داده‌های نوشتن هنگام انتشار یک پست.
    /// </summary>
    public sealed record InternalNewsPublishWrite(
        string BlocksJson, string Fingerprint, DateTimeOffset Now,
        int UserId, string UserName, bool FirstPublish);
}
