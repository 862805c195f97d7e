/*
 * Declares paged deposit tracking and a summary, both limited to the given agency ids.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

public interface IDepositTrackingService
{
    Task<SmartTableResult<DepositTrackingItem>> SearchAsync(SmartTableParam param, List<int> agencyIds);
    /// <summary>
    /// The summary comes back as a plain object.
    /// </summary>
    Task<object> GetSummaryAsync(List<int> agencyIds);
}
