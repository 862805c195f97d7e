/*
 * Validates and saves one branch's wallet settings, then records a readable history of what
 * changed. The flow checks permission, then the branch, wallet, rule validation and
 * virtual-account uniqueness, and leaves with a result at the first failure. Old and new values
 * are formatted as text and compared by the local Note helper, which fills the changes list. Only
 * if something differs are the fields assigned. The wallet update and the history row are then
 * written inside one transaction.
 */
using System.Globalization;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using AgencyEntity = Lada.Framework.Data.Domains.Categories.Agency;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class FranchiseWalletService : IFranchiseWalletService
{
    /// <summary>Cấu hình ví 1 chi nhánh — Finance/Admin; ghi "nguồn: giá trị cũ → mới" vào lịch sử.</summary>
    public async Task<InternalPriceResult<int>> UpdateWalletConfigAsync(
        int agencyId, FranchiseWalletConfigModel? model, InternalPriceActor actor)
    {
        // The permission check comes first, so a caller without config rights gets Forbidden even
        // for a missing branch or an empty model.
        var access = await GetAccessAsync(actor.UserId);
        if (!access.Flags.CanConfig)
            return InternalPriceResult<int>.Forbidden("Cần quyền cấu hình Ví bưu cục (FranchiseWallet.Config).");
        if (model == null)
            return InternalPriceResult<int>.Fail("Thiếu dữ liệu cấu hình.");

        var agency = await _agencyRepo.Query()
            .FirstOrDefaultAsync(a => a.Id == agencyId && !a.IsDeleted);
        if (agency == null)
            return InternalPriceResult<int>.NotFound("Không tìm thấy chi nhánh.");

        var wallet = await _walletRepo.Query().FirstOrDefaultAsync(w => w.AgencyId == agencyId);
        if (wallet == null)
            return InternalPriceResult<int>.Fail("Chi nhánh chưa có ví — bật ví trước rồi mới cấu hình.");

        // The branch-type flag is passed so the rules can treat the five limit fields differently
        // for this agency type.
        var errors = FranchiseWalletRules.ValidateConfig(
            agency.AgencyType == AgencyType.BanKinhDoanh,
            model.MinBalance, model.WarningThreshold, model.WithdrawMin, model.WithdrawPerDay, model.HoldAmount,
            model.BankAccountNo, model.BankName, model.BankHolder, model.VirtualAccountNo);
        if (errors.Count > 0)
        {
            var fail = InternalPriceResult<int>.Fail("Cấu hình chưa hợp lệ.");
            fail.Errors.AddRange(errors);
            return fail;
        }

        var vaNo = Clean(model.VirtualAccountNo);
        // The check skips this wallet's own Id, so saving the same virtual account again passes. A
        // null or cleaned-away value is not checked at all.
        if (vaNo != null && await _walletRepo.Query().AnyAsync(w => w.Id != wallet.Id && w.VirtualAccountNo == vaNo))
            return InternalPriceResult<int>.Fail($"Tài khoản ảo {vaNo} đã gắn với ví khác.");

        // Every value is formatted with one fixed culture, so old and new text compare
        // consistently. The history text uses that culture's grouping, for example 1500000 becomes
        // "1.500.000".
        var vi = CultureInfo.GetCultureInfo("vi-VN");
        var changes = new List<string>();
        // Tỉnh / FC không có 5 trường hạn mức — bỏ qua, chỉ cập nhật tài khoản nhận rút + VA.
        var isBkd = agency.AgencyType == AgencyType.BanKinhDoanh;
        if (isBkd)
        {
            Note("Số dư tối thiểu", Money(wallet.MinBalance), Money(model.MinBalance));
            Note("Ngưỡng cảnh báo", Money(wallet.WarningThreshold), Money(model.WarningThreshold));
            Note("Rút tối thiểu", Money(wallet.WithdrawMin), Money(model.WithdrawMin));
            Note("Số lệnh rút / ngày", wallet.WithdrawPerDay.ToString(vi), model.WithdrawPerDay.ToString(vi));
            Note("Tạm giữ", Money(wallet.HoldAmount), Money(model.HoldAmount));
        }
        // The cleaned values are the ones both compared and stored, so the history matches what is
        // saved.
        var bankAcc = Clean(model.BankAccountNo);
        var bankName = Clean(model.BankName);
        var bankHolder = Clean(model.BankHolder);
        Note("Tài khoản nhận tiền rút", BankLabel(wallet.BankName, wallet.BankAccountNo, wallet.BankHolder),
            BankLabel(bankName, bankAcc, bankHolder));
        Note("Tài khoản ảo", wallet.VirtualAccountNo ?? "(trống)", vaNo ?? "(trống)");

        string Money(decimal v) => v.ToString("N0", vi);

        void Note(string label, string oldValue, string newValue)
        {
            // Comparison is on formatted text. A limit moved from 100 to 100.4 formats to "100"
            // both times, so no change is noted.
            if (string.Equals(oldValue, newValue, StringComparison.Ordinal))
                return;
            changes.Add($"{label}: {oldValue} → {newValue}");
        }

        // When no change is noted, the method returns success with the wallet id and writes
        // nothing.
        if (changes.Count == 0)
            return InternalPriceResult<int>.Ok(wallet.Id, "Không có gì thay đổi.");

        var now = _clock();
        if (isBkd)
        {
            // The limit fields are assigned only for this agency type. Other types keep their
            // stored limits even if the model carries values.
            wallet.MinBalance = model.MinBalance;
            wallet.WarningThreshold = model.WarningThreshold;
            wallet.WithdrawMin = model.WithdrawMin;
            wallet.WithdrawPerDay = model.WithdrawPerDay;
            wallet.HoldAmount = model.HoldAmount;
        }
        wallet.BankAccountNo = bankAcc;
        wallet.BankName = bankName;
        wallet.BankHolder = bankHolder;
        wallet.VirtualAccountNo = vaNo;
        Stamp(wallet, actor, now, false);
        var summary = string.Join("; ", changes);

        // The wallet update and the history insert are committed together by CommitAsync.
        await using (var tx = _walletRepo.BeginTransaction())
        {
            await _walletRepo.UpdateAsync(wallet);
            // A history row is written only when a config-change repository is present.
            if (_configChangeRepo != null)
            {
                var configChange = new FranchiseWalletConfigChange
                {
                    WalletId = wallet.Id, AgencyId = agencyId, ChangedAt = now,
                    ChangedBy = actor.UserId,
                    ChangedByUserName = actor.UserName.Length > 155
                        ? actor.UserName[..155] : actor.UserName,
                    Changes = summary.Length > 2000 ? summary[..2000] : summary
                };
                Stamp(configChange, actor, now, true);
                await _configChangeRepo.InsertAsync(configChange);
            }
            await tx.CommitAsync();
        }
        // The log entry is written only after the commit succeeds.
        _logger.LogInformation(
            "Ví bưu cục: {User} đổi cấu hình ví chi nhánh {Agency}: {Changes}",
            actor.UserName, agencyId, summary);
        return InternalPriceResult<int>.Ok(wallet.Id, "Đã lưu cấu hình ví.");
    }

}
