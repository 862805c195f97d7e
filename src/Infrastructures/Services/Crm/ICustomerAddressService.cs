/*
 * Declares customer address operations: SmartTable search, keyword suggestions restricted to one
 * customer and AddressType, nullable lookup, create-or-update, delete, and separate updates of a
 * whole address or only its coordinates.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

using Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures;
using Lada.Framework.DTO;
namespace Soldevel.BackEnd.Infrastructures.Services.Crm
{
    public interface ICustomerAddressService
    {
        Task<SmartTableResult<CustomerAddressItem>> Search(SmartTableParam param);
        Task<List<CustomerAddressItem>> Suggest(string keyword, int customerId, AddressType addressType);
        Task<CustomerAddressResult> CreateOrUpdate(CustomerAddressModel model);
        Task<CustomerAddressModel?> GetById(int id);
        Task<BaseResult> Delete(int id, CurrentUser currentUser);
        /// <summary>
        /// Unlike CreateOrUpdate, it reports success only as a bool and takes the address id
        /// separately from the model.
        /// </summary>
        Task<bool> UpdateCustomerAddress(int id, CustomerAddressModel model);
        Task<BaseResult> UpdateCoord(UpdateCustomerAddressCoordModel model, CurrentUser currentUser);
    }
}
