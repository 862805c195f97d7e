/*
 * Evaluates one publish check against a publish context and returns no value.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public interface IAgencyPublishPrecondition
    {
        Task EvaluateAsync(AgencyPublishContext context, AgencyPublishCheck check);
    }
}
