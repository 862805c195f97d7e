/*
 * Uploads, lists and deletes portal files; upload and delete take an actor and the upload can be
 * cancelled.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public interface IFranchisePortalFileService
{
    Task<FranchisePortalFileResult> UploadAsync(FranchisePortalFileUpload upload, FranchisePortalActor actor,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// sectionId is nullable and no actor is taken.
    /// </summary>
    Task<List<FranchisePortalFileItem>> ListAsync(int? sectionId);

    Task<FranchisePortalResult> DeleteAsync(int id, FranchisePortalActor actor);
}
