/*
 * Builds an agency web report for a query and exports it as a file in a named view, both for the
 * acting caller.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public interface IAgencyWebReportService
    {
        Task<AgencyProfileResult<AgencyWebReport>> Report(AgencyWebReportQuery query, AgencyProfileActor actor);

        Task<AgencyProfileResult<AgencyWebReportFile>> Export(AgencyWebReportQuery query,
            string view, AgencyProfileActor actor);
    }
}
