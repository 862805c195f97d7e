/*
 * Declares upload and deletion of internal news files on behalf of an InternalNewsActor. Upload
 * accepts a cancellation token that defaults to none, while delete takes only a file id.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.InternalNews;
using Soldevel.BackEnd.Infrastructures.DTO.Models.InternalNews;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews;

public interface IInternalNewsFileService
{
    Task<InternalNewsFileResult> UploadAsync(
        InternalNewsFileUpload upload,
        InternalNewsActor actor,
        CancellationToken cancellationToken = default);

    Task<InternalNewsFileResult> DeleteAsync(
        int fileId,
        InternalNewsActor actor);
}
