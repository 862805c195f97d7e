/*
 * Turns a user's role names into news navigation permissions. The checks nest: Founder implies
 * PublishAll, and PublishAll implies Manage. ViewStats is granted separately, either by Founder or
 * by its own role. Resolve collects the flags and returns agency ids only when the user can
 * manage.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews
{
    /// <summary>کدهای نقش خبرگاه (Role.Name) و تصمیم سادهٔ آن‌ها.</summary>
    public static class InternalNewsNavPermissions
    {
        public const string Founder = "Founder";
        public const string Manage = "InternalNews.Manage";
        public const string PublishAll = "InternalNews.PublishAll";
        public const string ViewStats = "InternalNews.ViewStats";

        /// <summary>کدهای نقش‌های مدیریتی خبرگاه، جداشده با کاما.</summary>
        public const string AdminRoles = Manage + "," + PublishAll;

        public static bool IsFounder(IReadOnlyCollection<string> roles) => Has(roles, Founder);

        public static bool CanPublishAll(IReadOnlyCollection<string> roles) => IsFounder(roles) || Has(roles, PublishAll);

        /// <summary>
        /// For example, roles {"InternalNews.PublishAll"} give CanManage true through
        /// CanPublishAll.
        /// </summary>
        public static bool CanManage(IReadOnlyCollection<string> roles) => CanPublishAll(roles) || Has(roles, Manage);

        public static bool CanViewStats(IReadOnlyCollection<string> roles) => IsFounder(roles) || Has(roles, ViewStats);

        public static InternalNewsNavItem Resolve(
            IReadOnlyCollection<string> roles, IEnumerable<int> manageableAgencyIds)
        {
            var canManage = CanManage(roles);
            // Agency ids are deduplicated and sorted, so [5, 2, 5] becomes [2, 5]; null or a user
            // who cannot manage yields an empty list.
            return new InternalNewsNavItem
            {
                CanManage = canManage,
                CanPublishAll = CanPublishAll(roles),
                CanViewStats = CanViewStats(roles),
                ManageableAgencyIds = canManage
                    ? (manageableAgencyIds ?? Enumerable.Empty<int>()).Distinct().OrderBy(id => id).ToList()
                    : new List<int>()
            };
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive, so "internalnews.manage" does not match. A
        /// null collection grants nothing.
        /// </summary>
        private static bool Has(IReadOnlyCollection<string> roles, string role) =>
            roles != null && roles.Contains(role, StringComparer.Ordinal);
    }
}
