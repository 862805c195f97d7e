/*
 * Declares read-only email log access: SmartTable search, a nullable lookup keyed by Guid and a
 * summary built from the same search parameters.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Email;

using Lada.Framework.DTO.SmartTable;
namespace Soldevel.BackEnd.Infrastructures.Services.Email
{
    public interface IEmailLogService
    {
        Task<SmartTableResult<EmailLogItem>> Search(SmartTableParam param);
        Task<EmailLogItem?> GetByIdAsync(Guid id);
        Task<EmailLogSummaryItem> GetSummaryAsync(SmartTableParam param);
    }
}
