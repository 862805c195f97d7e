/*
 * Runs a bonus calculation from one run model, either as a preview keyed by user id or as a
 * generate step given the full current user.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    public interface IKpiBonusEngineService
    {
        Task<KpiBonusPreviewResult> PreviewAsync(KpiBonusRunModel model, int currentUserId);

        Task<KpiBonusGenerateResult> GenerateAsync(KpiBonusRunModel model, CurrentUser currentUser);
    }
}
