using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Domains.Kpi;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    /// <summary>
    /// Bonus policies that map a KPI score to a payout tier.
    /// </summary>
    public interface IKpiBonusPolicyService
    {
        /// <summary>
        /// Search and GetById take no current user, so policies are read without a per-user scope.
        /// </summary>
        Task<SmartTableResult<KpiBonusPolicyItem>> Search(SmartTableParam param);

        Task<KpiBonusPolicyItem> GetById(int id);

        Task<List<KpiBonusPolicyItem>> GetActiveAsync();

        Task<BaseResult> CreateOrUpdate(KpiBonusPolicyModel model, CurrentUser currentUser);

        Task<BaseResult> Delete(int id, CurrentUser currentUser);

        /// <summary>
        /// Resolve a score into a tier (Breakdown as decimal %).
        /// Ranges are parsed from JSON and sorted defensively; policy with zero valid tiers is skipped.
        /// </summary>
        KpiBonusPolicyTier ResolveTier(KpiBonusPolicy policy, decimal score);
    }
}
