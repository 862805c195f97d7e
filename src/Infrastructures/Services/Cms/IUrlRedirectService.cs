/*
 * Declares URL redirect administration: paged search, lookup by id, create-or-update and delete.
 */
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms
{
    public interface IUrlRedirectService
    {
        Task<SmartTableResult<UrlRedirectItem>> Search(SmartTableParam param);
        Task<UrlRedirectModel> GetById(int id);
        Task<UrlRedirectResult> CreateOrUpdate(UrlRedirectModel model);
        /// <summary>
        /// Returns a UrlRedirectResult rather than a BaseResult and takes the acting user's id and
        /// name, which CreateOrUpdate gets only through its model.
        /// </summary>
        Task<UrlRedirectResult> Delete(int id, int userId, string userName);
    }
}
