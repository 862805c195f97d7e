using System.Collections.Generic;
using System.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    /// <summary>
    /// Cờ contentstore phẳng cho nav — thuần hàm, test được.
    /// </summary>
    public static class ContentStoreNavPermissions
    {
        private const string Founder = "Founder";

        /// <summary>
        /// Hình chiếu nav gồm 11 cờ từ danh sách role; Founder có mọi cờ.
        /// </summary>
        public static ContentStoreNavFlags Resolve(IReadOnlyCollection<string> roles)
        {
            // Null or no roles denies everything, even before the Founder check.
            if (roles == null || roles.Count == 0)
            {
                return new ContentStoreNavFlags(false, false, false, false, false, false, false, false, false, false, false);
            }

            // Founder short-circuits every flag to true.
            var isFounder = roles.Contains(Founder);

            // Role matching is exact and case-sensitive as far as the collection's Contains is.
            bool Has(string role) => isFounder || roles.Contains(role);

            return new ContentStoreNavFlags(
                CanSearch: Has("ContentStore.Search"),
                CanGetById: Has("ContentStore.GetById"),
                CanDraft: Has("ContentStore.Draft"),
                CanEdit: Has("ContentStore.Edit"),
                CanApprove: Has("ContentStore.Approve"),
                CanImport: Has("ContentStore.Import"),
                CanManageAuthor: Has("ContentStore.ManageAuthor"),
                CanManageToken: Has("ContentStore.ManageToken"),
                CanManageAssets: Has("ContentStore.ManageAssets"),
                CanPublish: Has("ContentStore.Publish"),
                CanPublishNow: Has("Post.Publish"));
        }
    }

    /// <summary>
    /// Các cờ nav phẳng, mỗi cờ ứng với một role.
    /// </summary>
    public sealed record ContentStoreNavFlags(
        bool CanSearch,
        bool CanGetById,
        bool CanDraft,
        bool CanEdit,
        bool CanApprove,
        bool CanImport,
        bool CanManageAuthor,
        bool CanManageToken,
        bool CanManageAssets,
        bool CanPublish,
        bool CanPublishNow);
}
