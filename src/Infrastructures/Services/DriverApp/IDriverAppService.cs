/*
 * Declares retrieval of the driver app dashboard model for one user id.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;

namespace Soldevel.BackEnd.Infrastructures.Services.DriverApp
{
    public interface IDriverAppService
    {
        Task<DashboardModel> GetDashboard(int userId);
    }
}
