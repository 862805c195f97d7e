/*
 * Lists ads issues in groups and lets a user dismiss an issue or restore a dismissed one,
 * recording the acting user's id and name.
 */
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    public interface IAdsIssueService
    {
        /// <summary>
        /// Both the platform and the ads account filters are nullable, so either one can be left
        /// out.
        /// </summary>
        Task<List<AdsIssueGroupItem>> ListAsync(AdsPlatform? platform, int? adsAccountId, CancellationToken cancellationToken = default);

        Task<AdsIssueDismissResult> DismissAsync(AdsIssueDismissModel model, int userId, string userName, CancellationToken cancellationToken = default);

        /// <summary>
        /// Undismiss returns the same result type as dismiss, so callers can handle both outcomes
        /// the same way.
        /// </summary>
        Task<AdsIssueDismissResult> UndismissAsync(AdsIssueUndismissModel model, int userId, string userName, CancellationToken cancellationToken = default);
    }
}
