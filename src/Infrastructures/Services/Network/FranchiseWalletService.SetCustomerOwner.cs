/*
 * Assigns or clears the franchise agency that owns a customer, for callers allowed to edit
 * customer owners. The customer must exist and must not be the default customer. A positive
 * AgencyId must name an existing franchise agency, and anything else clears the owner. The owner
 * id and audit fields are then written, the change is logged, and the result is rebuilt through
 * OwnerItemAsync.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Ví cho bưu cục nhượng quyền — <see cref="Lada.Framework.Data.Domains.Network.FranchiseWallet"/>.
/// Mỗi bưu cục NQ gán <see cref="Lada.Framework.Data.Domains.Crm.Customer.OwnerAgencyId"/> = AgencyId.
/// </summary>
public partial class FranchiseWalletService : IFranchiseWalletService
{
    public async Task<InternalPriceResult<CustomerOwnerAgencyItem>> SetCustomerOwnerAsync(
        int customerId, CustomerOwnerAgencyModel model, InternalPriceActor actor)
    {
        var access = await GetAccessAsync(actor.UserId);
        if (!access.CanEditCustomerOwner)
            return InternalPriceResult<CustomerOwnerAgencyItem>.Forbidden("Cần quyền sửa khách hàng.");

        var customer = await _customerRepo.Query()
            .FirstOrDefaultAsync(c => c.Id == customerId);
        if (customer == null)
            return InternalPriceResult<CustomerOwnerAgencyItem>.NotFound("Không tìm thấy khách hàng.");

        if (customer.IsDefaultCustomer)
            return InternalPriceResult<CustomerOwnerAgencyItem>.Fail(
                "Khách mặc định (bảng giá niêm yết) không gán bưu cục.");

        // A null model or AgencyId makes the lifted comparison false, so null, 0 and negative
        // values all become null, and that clears the owner.
        var agencyId = model?.AgencyId > 0 ? model.AgencyId : null;
        if (agencyId.HasValue)
        {
            // Only AgencyType is projected, because the type check is all this needs.
            var agency = await _agencyRepo.Query()
                .Where(a => a.Id == agencyId.Value)
                .Select(a => new { a.AgencyType })
                .FirstOrDefaultAsync();
            // A missing agency and a non-franchise agency get the same message.
            if (agency == null ||
                agency.AgencyType != AgencyType.Franchise)
                return InternalPriceResult<CustomerOwnerAgencyItem>.Fail(
                    "Chỉ gán được bưu cục nhượng quyền.");
        }

        customer.OwnerAgencyId = agencyId;
        customer.UpdatedTime = _clock();
        customer.UpdatedBy = actor.UserId;
        customer.UpdatedByUserName = actor.UserName;
        await _customerRepo.UpdateAsync(customer);

        _logger.LogInformation(
            "Ví bưu cục: {User} gán khách {Customer} cho bưu cục {Agency}",
            actor.UserName, customerId, agencyId);

        // The caller's edit flag is passed on so the returned item reflects what this caller may
        // change.
        var item = await OwnerItemAsync(customerId, agencyId, access.CanEditCustomerOwner);
        return InternalPriceResult<CustomerOwnerAgencyItem>.Ok(item);
    }
}
