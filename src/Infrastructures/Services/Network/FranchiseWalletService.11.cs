using System.Data;
using AutoMapper;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.general_interfaces;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Ví cho bưu cục nhượng quyền — <see cref="Lada.Framework.Data.Domains.Network.FranchiseWallet"/>.
/// Mỗi bưu cục NQ gán <see cref="Lada.Framework.Data.Domains.Crm.Customer.OwnerAgencyId"/> = AgencyId.
/// </summary>
public partial class FranchiseWalletService : IFranchiseWalletService
{
    private readonly IRepository<Lada.Framework.Data.Domains.Network.FranchiseWallet> _walletRepo;
    private readonly IRepository<Lada.Framework.Data.Domains.Crm.Customer> _customerRepo;
    private readonly IRepository<Agency> _agencyRepo;
    private readonly IMapper _mapper;
    private readonly IAppLogger<FranchiseWalletService> _logger;
    private readonly Func<DateTimeOffset> _clock;

    public FranchiseWalletService(
        IRepository<Lada.Framework.Data.Domains.Network.FranchiseWallet> walletRepo,
        IRepository<Lada.Framework.Data.Domains.Crm.Customer> customerRepo,
        IRepository<Agency> agencyRepo,
        IMapper mapper,
        IAppLogger<FranchiseWalletService> logger)
    {
        _walletRepo = walletRepo;
        _customerRepo = customerRepo;
        _agencyRepo = agencyRepo;
        _mapper = mapper;
        _logger = logger;
        _clock = () => DateTimeOffset.UtcNow;
    }

    public async Task<InternalPriceResult<CustomerOwnerAgencyItem>> AssignCustomerOwnerAgencyAsync(
        InternalPriceActor actor,
        int customerId,
        CustomerOwnerAgencyModel model,
        CancellationToken ct = default)
    {
        var access = await GetAccessAsync(actor.UserId);
        if (!access.CanEditCustomerOwner)
            return InternalPriceResult<CustomerOwnerAgencyItem>.Forbidden("Cần quyền sửa khách hàng.");

        var customer = await _customerRepo.Query()
            .FirstOrDefaultAsync(c => c.Id == customerId, ct);
        if (customer == null)
            return InternalPriceResult<CustomerOwnerAgencyItem>.NotFound("Không tìm thấy khách hàng.");

        if (customer.IsDefaultCustomer)
            return InternalPriceResult<CustomerOwnerAgencyItem>.Fail(
                "Khách mặc định (bảng giá niêm yết) không gán bưu cục.");

        var agencyId = model?.AgencyId > 0 ? model.AgencyId : null;
        if (agencyId.HasValue)
        {
            var agencyType = await _agencyRepo.Query()
                .Where(a => a.Id == agencyId.Value)
                .Select(a => new { a.AgencyType })
                .FirstOrDefaultAsync(ct);
            if (agencyType == null ||
                agencyType.AgencyType != AgencyType.ThuongNhuong)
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

        var item = await OwnerItemAsync(customerId, agencyId);
        return InternalPriceResult<CustomerOwnerAgencyItem>.Ok(item);
    }

    public async Task<InternalPriceResult<int>> RechargeAsync(
        InternalPriceActor actor,
        int agencyId,
        FranchiseWalletConfigModel model,
        CancellationToken ct = default)
    {
        var access = await GetAccessAsync(actor.UserId);
        if (!access.CanRecharge)
            return InternalPriceResult<int>.Forbidden("Bạn không có quyền nạp cho bưu cục cấp 10.");

        if (model == null || model.Amount <= 0)
            return InternalPriceResult<int>.Fail("Số tiền nạp phải lớn hơn 0.");

        var agency = await _agencyRepo.Query().FirstOrDefaultAsync(a => a.Id == agencyId, ct);
        if (agency == null)
            return InternalPriceResult<int>.NotFound("Không tìm thấy bưu cục.");
        if (agency.AgencyType != AgencyType.ThuongNhuong)
            return InternalPriceResult<int>.Fail("Ví chỉ áp dụng cho bưu cục nhượng quyền (N/Q).");

        await using var tx = await _walletRepo.Context.Database.BeginTransactionAsync(ct);
        var wallet = await EnsureWalletForUpdateAsync(agencyId, ct);
        wallet.BalanceAmount = checked(wallet.BalanceAmount + model.Amount);
        wallet.UpdatedTime = _clock();
        wallet.UpdatedBy = actor.UserId;
        wallet.UpdatedByUserName = actor.UserName;
        await _walletRepo.UpdateAsync(wallet);
        await tx.CommitAsync(ct);

        _logger.LogInformation(
            "Ví bưu cục: {User} nạp {Amount} cho bưu cục {AgencyId}",
            actor.UserName, model.Amount, agencyId);

        return InternalPriceResult<int>.Ok(
            wallet.BalanceAmount,
            $"Đã nạp {model.Amount:N0}₫ vào ví bưu cục.");
    }

    private async Task<Lada.Framework.Data.Domains.Network.FranchiseWallet> EnsureWalletForUpdateAsync(
        int agencyId,
        CancellationToken ct)
    {
        var wallet = await _walletRepo.Query()
            .FirstOrDefaultAsync(w => w.AgencyId == agencyId, ct);
        if (wallet != null)
            return wallet;

        wallet = new Lada.Framework.Data.Domains.Network.FranchiseWallet
        {
            AgencyId = agencyId,
            BalanceAmount = 0,
        };
        await _walletRepo.InsertAsync(wallet);
        return wallet;
    }
}
