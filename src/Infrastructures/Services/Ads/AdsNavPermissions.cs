/*
 * Maps a user's role names to four navigation flags; the Founder role turns every flag on, and
 * otherwise each flag depends on one specific role.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Resolves a user's ADs nav visibility/action flags from role claims.
    /// </summary>
    public static class AdsNavPermissions
    {
        private const string Founder = "Founder";
        private const string AdsPublish = "Ads.Publish";
        private const string AdsUpdate = "Ads.Update";
        private const string AdsConnection = "Ads.Connection";

        public static AdsNavFlags Resolve(System.Collections.Generic.IReadOnlyCollection<string>? roles)
        {
            // Null or empty roles yield all four flags false.
            if (roles is null || roles.Count == 0)
                return new AdsNavFlags(false, false, false, false);

            // Checked once so the Founder override applies to all four flags below.
            var isFounder = System.Linq.Enumerable.Contains(roles, Founder);

            // Metrics sync and publishing are both granted by Ads.Publish, so these two flags
            // always agree.
            bool canSyncMetrics = isFounder
                || System.Linq.Enumerable.Contains(roles, AdsPublish);

            bool canPublish = isFounder
                || System.Linq.Enumerable.Contains(roles, AdsPublish);

            // Ads.Update grants only issue dismissal; Ads.Connection below grants only account
            // sync.
            bool canDismissIssues = isFounder
                || System.Linq.Enumerable.Contains(roles, AdsUpdate);

            bool canSyncAccounts = isFounder
                || System.Linq.Enumerable.Contains(roles, AdsConnection);

            // Arguments go in the record's positional order; all are bool, so a swap would still
            // compile.
            return new AdsNavFlags(canSyncMetrics, canPublish, canDismissIssues, canSyncAccounts);
        }
    }

    /// <summary>
    /// View-model-friendly bag of nav/action booleans.
    /// </summary>
    public sealed record AdsNavFlags(
        bool CanSyncMetrics,
        bool CanPublish,
        bool CanDismissIssues,
        bool CanSyncAccounts);
}
