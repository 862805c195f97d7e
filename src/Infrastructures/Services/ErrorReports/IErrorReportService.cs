/*
 * Declares error report operations. Search and GetById take no user, while SearchMine and
 * GetMineById add a userId. Create and UpdateStatus take the CurrentUser, and Delete takes only an
 * id.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.ErrorReports;

using Soldevel.BackEnd.Infrastructures.DTO.Models.ErrorReports;

using Soldevel.BackEnd.Infrastructures.DTO.Results.ErrorReports;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Domains.ErrorReports;
namespace Soldevel.BackEnd.Infrastructures.Services.ErrorReports
{
    public interface IErrorReportService
    {
        Task<SmartTableResult<ErrorReportItem>> Search(SmartTableParam param);
        Task<SmartTableResult<ErrorReportItem>> SearchMine(SmartTableParam param, int userId);
        Task<ErrorReportResult> Create(ErrorReportModel model, CurrentUser currentUser);
        Task<ErrorReportDetailResult> GetById(int id);
        Task<ErrorReportDetailResult> GetMineById(int id, int userId);
        Task<ErrorReportUpdateResult> UpdateStatus(ErrorReportUpdateModel model, CurrentUser currentUser);
        Task<BaseResult> Delete(int id);
        /// <summary>
        /// Pages by plain arguments rather than SmartTableParam; pageIndex defaults to 1 and
        /// pageSize to 20.
        /// </summary>
        Task<ErrorReportListResult> GetByStatus(ErrorReportStatus status, int pageIndex = 1, int pageSize = 20);
    }
}
