/*
 * Builds per-user viewer context and publisher scope, and loads the agency tree, all
 * asynchronously.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews
{
    public interface IViewerContextBuilder
    {
        Task<ViewerContext> BuildAsync(int userId);
        Task<PublisherScope> BuildPublisherScopeAsync(int userId, string userName);
        Task<AgencyTree> LoadAgencyTreeAsync();
    }
}
