/*
 * Writes ad sync log entries, scrubs text content synchronously, and searches logged entries for a
 * smart table.
 */
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads;

public interface IAdsSyncLogService
{
    Task WriteAsync(AdsSyncLogEntry entry);

    string Scrub(string content);

    Task<SmartTableResult<AdsSyncLogItem>> SearchAsync(SmartTableParam param);
}
