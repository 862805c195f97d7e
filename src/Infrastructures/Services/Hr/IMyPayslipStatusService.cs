/*
 * Declares a single lookup of a user's latest payslip status, which may be null.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public interface IMyPayslipStatusService
{
    Task<MyPayslipStatusItem?> GetLatestAsync(int userId);
}
