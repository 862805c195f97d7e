/*
 * Creates a manual adjustment line in an agency's wallet ledger. The caller must hold manage
 * rights. The type, amount and reason are validated along with the agency, an optional reference
 * entry and an optional settlement, and every problem goes into one error list. Only when that
 * list is empty does it create the wallet if absent and insert a provisional Adjust entry. It
 * returns the entry as an item, with a message chosen by the dual-approval threshold.
 */
using System.Linq;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class FranchiseWalletService : IFranchiseWalletService
{
	public async Task<InternalPriceResult<FranchiseWalletEntryItem>> CreateAdjustmentAsync(FranchiseAdjustmentCreateModel model, InternalPriceActor actor)
	{
		var access = await GetAccessAsync(actor.UserId);
		// Permission is checked before the null check, so a caller without manage rights gets
		// Forbidden even when the model is null.
		if (!access.Flags.CanManage)
		{
			return InternalPriceResult<FranchiseWalletEntryItem>.Forbidden("Cần quyền quản lý Ví bưu cục.");
		}
		if (model == null)
		{
			return InternalPriceResult<FranchiseWalletEntryItem>.Fail("Thiếu dữ liệu.", null);
		}

		// Later checks add to this list instead of returning early, so the caller sees every
		// problem at once.
		var errors = FranchiseWalletRules.ValidateAdjustment(model.EntryType, model.Amount, model.Reason);
		// bưu cục phải là nhượng quyền hoặc chi nhánh LADA
		var agency = await _agencyRepo.Query()
			.Where(a => a.Id == model.AgencyId)
			.Select(a => new { a.Id, a.AgencyType })
			.FirstOrDefaultAsync();
		if (agency is null)
		{
			errors.Add("Không tìm thấy bưu cục.");
		}
		else if (agency.AgencyType != Lada.Framework.Data.Domains.Categories.AgencyType.FranchiseAgency && agency.AgencyType != Lada.Framework.Data.Domains.Categories.AgencyType.LadaBranch)
		{
			errors.Add("Chỉ bưu cục nhượng quyền hoặc chi nhánh LADA mới có Ví.");
		}

		string adjustmentOrderCode = null;
		// The is > 0 pattern is false for null, zero and negative ids, so those ids skip the
		// lookup and store no reference.
		if (model.ReferenceEntryId is > 0)
		{
			// dòng gốc PHẢI cùng bưu cục
			var reference = await _entryRepo.Query()
				.Where(e => e.Id == model.ReferenceEntryId.Value)
				.Select(e => new { e.AgencyId, e.OrderId, e.OrderCode })
				.FirstOrDefaultAsync();
			if (reference == null)
			{
				errors.Add("Không tìm thấy dòng gốc được điều chỉnh.");
			}
			else if (reference.AgencyId != model.AgencyId)
			{
				errors.Add("Dòng gốc thuộc ví bưu cục khác.");
			}
			else
			{
				// kế thừa OrderCode cho hiển thị, tra SD đầu ra theo Order gốc
				model.OrderId ??= reference.OrderId;
				// The order code comes only from a valid reference entry; otherwise the new entry
				// carries a null OrderCode.
				adjustmentOrderCode = reference.OrderCode;
			}
		}

		int? settlementId = null;
		if (model.SettlementId is > 0)
		{
			// A missing settlement repository is treated the same as a settlement that was not
			// found.
			var settlement = _settlementRepo == null ? null : await _settlementRepo.Query()
				.Where(s => s.Id == model.SettlementId.Value)
				.Select(s => new { s.Id, s.AgencyId, s.Status })
				.FirstOrDefaultAsync();
			if (settlement == null)
			{
				errors.Add("Không tìm thấy phiếu đối soát.");
			}
			else if (settlement.AgencyId != model.AgencyId)
			{
				errors.Add("Phiếu đối soát thuộc bưu cục khác.");
			}
			else if (settlement.Status != Lada.Framework.Data.Domains.Network.FranchiseSettlementStatus.Draft)
			{
				// Only a Draft settlement can take the adjustment; the message tells the user to
				// clear the selection so the adjustment falls into a later period.
				errors.Add("Phiếu đối soát đã phát hành — bỏ chọn phiếu, điều chỉnh sẽ vào kỳ sau.");
			}
			else
			{
				settlementId = settlement.Id;
			}
		}

		if (errors.Count > 0)
		{
			// The first error becomes the message, and the full list is returned with it.
			return InternalPriceResult<FranchiseWalletEntryItem>.Fail(errors[0], errors);
		}

		// -------------------------------- Ghi: upsert ví + dòng kế
		var now = _clock();
		var wallet = await _walletRepo.Query().FirstOrDefaultAsync(w => w.AgencyId == model.AgencyId);
		// An agency's wallet is created as Open on its first adjustment, so no separate opening
		// step is needed.
		if (wallet == null)
		{
			wallet = new FranchiseWallet { AgencyId = model.AgencyId, Status = FranchiseWalletStatus.Open, OpenedAt = now };
			Stamp(wallet, actor, now, isNew: true);
			await _walletRepo.InsertAsync(wallet);
		}

		// Every manual entry starts as Provisional with an Adjust event; an OrderId of zero or
		// below is stored as null.
		var entry = new FranchiseWalletEntry
		{
			WalletId = wallet.Id,
			AgencyId = model.AgencyId,
			OrderId = model.OrderId is > 0 ? model.OrderId : null,
			OrderCode = adjustmentOrderCode,
			EntryType = model.EntryType,
			EntryCode = FranchiseLedgerPlanner.EntryCode(model.EntryType),
			Amount = model.Amount,
			Status = WalletEntryStatus.Provisional,
			EventType = WalletEventType.Adjust,
			MoneyComponent = WalletMoneyComponent.None,
			EventSeq = await NextManualSeqAsync(model.OrderId, model.AgencyId, model.EntryType),
			EventAt = now,
			Reason = model.Reason.Trim(),
			ReferenceEntryId = model.ReferenceEntryId is > 0 ? model.ReferenceEntryId : null,
			SettlementId = settlementId,
			Basis = $"{FranchiseLedgerPlanner.EntryName(model.EntryType)} nhập tay: {model.Reason.Trim()}",
		};
		// Caps Basis at 512 characters: a 600-character text keeps its first 511 characters plus
		// the ellipsis, which gives 512.
		if (entry.Basis.Length > 512)
		{
			entry.Basis = entry.Basis[..511] + "…";
		}
		Stamp(entry, actor, now, isNew: true);
		await _entryRepo.InsertAsync(entry);
		_logger.LogInformation("Ví bưu cục: {User} tạo điều chỉnh {Type} {Amount} cho bưu cục {Agency}", actor.UserName, model.EntryType, model.Amount, model.AgencyId);

		// The same threshold is used for the item mapping and for the message, so both agree on
		// whether two approvers are needed.
		var threshold = await DualApprovalThresholdAsync();
		var items = await ToItemsAsync(new List<FranchiseWalletEntry> { entry }, threshold);
		return InternalPriceResult<FranchiseWalletEntryItem>.Ok(items.Single(),
			FranchiseWalletRules.NeedsDualApproval(entry.Amount, threshold) ? $"Đã tạo điều chỉnh, chờ HAI người duyệt (từ {threshold:#,##0} đ)." : "Đã tạo điều chỉnh, chờ duyệt.", null);
	}
}
