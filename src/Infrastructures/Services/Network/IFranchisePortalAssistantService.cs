/*
 * Reads and saves the portal assistant configuration and runs a test question against it.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;
public interface IFranchisePortalAssistantService
{
    Task<FranchisePortalAssistantConfigItem> GetConfigAsync(FranchisePortalActor actor);

    Task<FranchisePortalResult> SaveConfigAsync(FranchisePortalAssistantConfigModel model,
        FranchisePortalActor actor);

    /// <summary>
    /// The only member here with a CancellationToken, which defaults to none.
    /// </summary>
    Task<FranchisePortalAssistantTestResult> AskTestAsync(FranchisePortalAssistantTestModel model,
        FranchisePortalActor actor, CancellationToken cancellationToken = default);
}
