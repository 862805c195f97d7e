/*
 * Resolves the agency profile scope for a user id asynchronously.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public interface IAgencyProfileScopeResolver
    {
        Task<AgencyProfileScope> ResolveAsync(int userId);
    }
}
