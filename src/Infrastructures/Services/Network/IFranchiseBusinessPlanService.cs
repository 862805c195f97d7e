using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>
    /// SysConfig Key=FranchisePrice Type=JSON: tek business-plan sayi default'u + optional
    /// per-agency override haritasi (AgencyId -> Decimal). Okuma Phase-3 price computation +
    /// public endpoint; yazma Admin-only (Type=JSON 10KB limit raporlanir, split faz karari).
    /// </summary>
    public interface IFranchiseBusinessPlanService
    {
        /// <summary>
        /// Each call takes a price actor that identifies who asks.
        /// </summary>
        Task<FranchiseBusinessPlanItem> GetAsync(FranchisePriceActor actor);

        Task<FranchiseBusinessPlanSaveResult> UpdateAsync(FranchiseBusinessPlanUpdateModel model, FranchisePriceActor actor);

        /// <summary>
        /// Preview takes its own model, separate from the update.
        /// </summary>
        Task<FranchiseBusinessPlanPreviewResult> PreviewAsync(FranchiseBusinessPlanPreviewModel model, FranchisePriceActor actor);
    }
}
