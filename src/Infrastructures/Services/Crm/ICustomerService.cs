/*
 * Declares the customer contract: searches with or without a user id, suggestions, create, read,
 * delete, lock and unlock, account password and registration, and manager and co-manager
 * assignment. It also covers customer properties by PropType, status changes and Excel export.
 * Most writes return BaseResult or a dedicated result type, while UpdateCustomerStatus reports
 * only a bool.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;

using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;
using Lada.Framework.Data.Domains.Crm;

using Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Users;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;using Lada.Framework.DTO;using Lada.Framework.Data.Enums;
namespace Soldevel.BackEnd.Infrastructures.Services.Crm
{
    public interface ICustomerService
    {
        Task<SmartTableResult<CustomerItem>> Search(SmartTableParam param);
        /// <summary>
        /// This overload of Search also takes a userId, as do SugManagers, Suggest and ExportExcel.
        /// </summary>
        Task<SmartTableResult<CustomerItem>> Search(SmartTableParam param, int userId);
        Task<List<UserOptionItem>> SugManagers(string keyword, int userId);
        Task<List<CustomerSugItem>> Suggest(string keyword, int userId);
        Task<CustomerResult> CreateOrUpdate(CustomerModel model);
        Task<CustomerModel?> GetById(int id);
        Task<BaseResult> Delete(int id, CurrentUser currentUser);
        Task<BaseResult> Lock(int id, CurrentUser currentUser);
        Task<BaseResult> UnLock(int id, CurrentUser currentUser);
        Task<UserResult> SetPassword(CustomerSetPasswordModel model, CurrentUser currentUser);
        Task<RegisterResult> RegisterAccount(RegisterCustomerAccountModel model, CurrentUser currentUser);
        /// <summary>
        /// cutChatReadAccess is optional and defaults to false when omitted.
        /// </summary>
        Task<BaseResult> AssignManager(AssignManagerModel model, bool cutChatReadAccess = false);
        Task<BaseResult> BulkAssignManager(BulkAssignManagerModel model);
        Task<AssignManagerModel?> GetManagerById(int id);
        Task<BaseResult> UpdateCustomerProp(CustomerPropModel model);
        Task<CustomerPropModel?> GetCustomerProp(int customerId, PropType propType);
        Task<bool> UpdateCustomerStatus(int id, CustomerStatus status);
        Task<BaseResult> ExportExcel(SmartTableParam param, int userId);
        Task<List<CustomerCoManagerItem>> GetCoManagers(int customerId);
        Task<BaseResult> AddCoManager(int customerId, int userId, string userName);
        /// <summary>
        /// Removes by co-manager record id rather than customer id and takes the requesting user's
        /// id. AddCoManager instead takes the customer id, a user id and a user name.
        /// </summary>
        Task<BaseResult> RemoveCoManager(int coManagerId, int requestUserId);
    }
}
