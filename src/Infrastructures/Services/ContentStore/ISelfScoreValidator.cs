/*
 * Declares synchronous validation of a ContentSelfScoreModel, returning a
 * SelfScoreValidationResult.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

public interface ISelfScoreValidator
{
    SelfScoreValidationResult Validate(ContentSelfScoreModel score);
}
