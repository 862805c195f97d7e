/*
 * Enables the wallet for one agency. It checks the caller's config permission, then requires an
 * agency that exists, isn't deleted and is a FranchiseAgency or LadaAgency, then creates or
 * reactivates that agency's wallet. A repeat call on a wallet that is already enabled writes
 * nothing and reports AlreadyEnabled. The wallet cache is invalidated on every successful call,
 * and the result echoes the wallet's limits.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class FranchiseWalletService : IFranchiseWalletService
{
    public async Task<InternalPriceResult<FranchiseWalletEnabledItem>> EnableWalletAsync(FranchiseWalletEnableModel? model, InternalPriceActor actor)
    {
        // Permission is checked before the model, so a caller without config rights gets Forbidden
        // even for empty input.
        var access = await GetAccessAsync(actor.UserId);
        if (!access.Flags.CanConfig)
            return InternalPriceResult<FranchiseWalletEnabledItem>.Forbidden("Cần quyền cấu hình Ví bưu cục (FranchiseWallet.Config).");
        // An AgencyId of zero or below is treated as no agency chosen.
        if (model == null || model.AgencyId <= 0)
            return InternalPriceResult<FranchiseWalletEnabledItem>.Fail("Chưa chọn chi nhánh.");

        var agency = await _agencyRepo.Query()
            .Where(a => a.Id == model.AgencyId && !a.IsDeleted)
            .Select(a => new { a.Id, a.Code, a.Name, a.AgencyType })
            .FirstOrDefaultAsync();
        if (agency == null)
            return InternalPriceResult<FranchiseWalletEnabledItem>.NotFound("Không tìm thấy chi nhánh.");
        // Chỉ bưu cục (nhượng quyền) và chi nhánh LADA được dùng ví; đại lý/WareHouse bỏ qua.
        if (agency.AgencyType != AgencyType.FranchiseAgency && agency.AgencyType != AgencyType.LadaAgency)
            return InternalPriceResult<FranchiseWalletEnabledItem>.Fail("Chỉ bật ví cho bưu cục nhượng quyền hoặc chi nhánh LADA.");

        var now = _clock();
        var wallet = await _walletRepo.Query().FirstOrDefaultAsync(w => w.AgencyId == model.AgencyId);
        // Both conditions are needed: an Active wallet whose EnabledAt is null counts as not
        // enabled, so it is re-enabled and stamped with now.
        bool alreadyEnabled = wallet != null && wallet.Status == FranchiseWalletStatus.Active && wallet.EnabledAt.HasValue;

        // FranchiseAgency wallets get BlockOutbound true and LadaAgency wallets get false;
        // re-enabling reapplies this and overwrites any earlier value.
        bool blockOutbound = agency.AgencyType == AgencyType.FranchiseAgency;

        if (wallet == null)
        {
            wallet = new FranchiseWallet
            {
                AgencyId = model.AgencyId,
                Status = FranchiseWalletStatus.Active,
                OpenedAt = now,
                EnabledAt = now,
                EnabledByUserName = actor.UserName,
                BlockOutbound = blockOutbound,
            };
            Stamp(wallet, actor, now, isNew: true);
            await _walletRepo.InsertAsync(wallet);
        }
        else if (!alreadyEnabled)
        {
            wallet.Status = FranchiseWalletStatus.Active;
            wallet.EnabledAt = now;
            wallet.EnabledByUserName = actor.UserName;
            wallet.BlockOutbound = blockOutbound;
            Stamp(wallet, actor, now, isNew: false);
            await _walletRepo.UpdateAsync(wallet);
        }
        // The cache is cleared even when nothing was written.
        FranchiseLedgerStore.InvalidateWalletCache();
        if (!alreadyEnabled)
            _logger.LogInformation("Ví bưu cục: {User} bật ví cho chi nhánh {Agency} ({Code}, loại {Type})", actor.UserName, agency.Id, agency.Code, agency.AgencyType);

        // A newly inserted wallet never has its limit fields set here, so the item reports
        // whatever the entity starts with.
        var item = new FranchiseWalletEnabledItem
        {
            WalletId = wallet.Id,
            AgencyId = agency.Id,
            AgencyCode = agency.Code ?? string.Empty,
            AgencyName = agency.Name ?? string.Empty,
            AgencyType = (int)agency.AgencyType,
            AlreadyEnabled = alreadyEnabled,
            EnabledAt = wallet.EnabledAt,
            EnabledByUserName = wallet.EnabledByUserName,
            BlockOutbound = wallet.BlockOutbound,
            MinBalance = wallet.MinBalance,
            WarningThreshold = wallet.WarningThreshold,
            WithdrawMin = wallet.WithdrawMin,
            WithdrawPerDay = wallet.WithdrawPerDay,
        };
        return InternalPriceResult<FranchiseWalletEnabledItem>.Ok(item, alreadyEnabled ? "Chi nhánh đã bật ví từ trước." : "Đã bật ví cho chi nhánh.");
    }
}
