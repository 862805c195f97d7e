/*
 * Finds which agency owns a customer for the acting user, first checking access flags and roles,
 * and returns the owner item or a forbidden or not-found result.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.Data.Domains.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public partial class FranchiseWalletService : IFranchiseWalletService
    {
        public async Task<InternalPriceResult<CustomerOwnerAgencyItem>> GetCustomerOwnerAsync(
            int customerId, InternalPriceActor actor)
        {
            var access = await GetAccessAsync(actor.UserId);
            var roles = await _roleResolver.GetRolesAsync(actor.UserId);
            // Any one grant is enough: owner-edit permission, see-all access, or the
            // "Customer.GetById" role; otherwise no customer data is read.
            if (!access.CanEditCustomerOwner && !access.CanSeeAll && !roles.Contains("Customer.GetById"))
                return InternalPriceResult<CustomerOwnerAgencyItem>.Forbidden("Bạn không có quyền với bảng giá nội bộ này.");

            // Only Id and OwnerAgencyId are projected; an unknown id yields null, not an
            // exception.
            var cust = await _customerRepo.Query()
                .Where(c => c.Id == customerId)
                .Select(c => new { c.Id, c.OwnerAgencyId })
                .FirstOrDefaultAsync();
            if (cust == null)
                return InternalPriceResult<CustomerOwnerAgencyItem>.NotFound("Không tìm thấy khách hàng.");

            // The caller's owner-edit permission is passed to OwnerItemAsync with the owner agency
            // id.
            var item = await OwnerItemAsync(cust.Id, cust.OwnerAgencyId, access.CanEditCustomerOwner);
            return InternalPriceResult<CustomerOwnerAgencyItem>.Ok(item);
        }
    }
}
