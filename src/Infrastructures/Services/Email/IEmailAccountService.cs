/*
 * Declares email account operations: SmartTable search, nullable lookup, create-or-update, delete,
 * marking a default account and sending a test message to a given address. SetAsDefaultAsync and
 * TestSendAsync take the CurrentUser; DeleteAsync takes only the id.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Email;

using Soldevel.BackEnd.Infrastructures.DTO.Models.Email;

using Soldevel.BackEnd.Infrastructures.DTO.Results.Email;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
namespace Soldevel.BackEnd.Infrastructures.Services.Email
{
    public interface IEmailAccountService
    {
        Task<SmartTableResult<EmailAccountItem>> Search(SmartTableParam param);
        Task<EmailAccountModel?> GetByIdAsync(int id);
        Task<EmailAccountResult> CreateOrUpdateAsync(EmailAccountModel model);
        Task<BaseResult> DeleteAsync(int id);
        Task<BaseResult> SetAsDefaultAsync(int id, CurrentUser currentUser);
        Task<BaseResult> TestSendAsync(int id, string toEmail, CurrentUser currentUser);
    }
}
