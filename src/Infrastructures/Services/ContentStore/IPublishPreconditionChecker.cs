/*
 * Declares a synchronous publish check that maps a ContentPublishCheckInput to a
 * ContentPublishCheckModel.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

public interface IPublishPreconditionChecker
{
    ContentPublishCheckModel Check(ContentPublishCheckInput input);
}
