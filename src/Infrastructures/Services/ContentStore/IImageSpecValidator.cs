/*
 * Declares a synchronous check of an ImageSpecInput that yields a ContentStoreValidationResult.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore;

public interface IImageSpecValidator
{
    ContentStoreValidationResult Validate(ImageSpecInput input);
}
