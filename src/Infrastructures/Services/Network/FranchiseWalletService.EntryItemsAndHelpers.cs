/*
 * Turns stored franchise wallet entries into display items and holds the small static helpers the
 * rest of the service uses. ToItemsAsync loads every agency name the entries refer to in one
 * query, then builds each item with the label helpers defined here (OrderRoleName, BaseLabel,
 * EventName) plus planner and rule helpers. Stamp writes audit fields on entities before saving.
 * ReadInt, ReadString and ReadDate pull optional values from a JSON payload by key without ever
 * throwing, and a missing, blank or unparsable value gives null.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Domains.Settings;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class FranchiseWalletService : IFranchiseWalletService
{


    /// <summary>
    /// Keeps the order of entries. The threshold is used only to work out NeedsSecondApproval, so
    /// the caller must pass the same dual-approval threshold the approval flow uses.
    /// </summary>
    private async Task<List<FranchiseWalletEntryItem>> ToItemsAsync(
        List<FranchiseWalletEntry> entries,
        decimal threshold)
    {
        // Gathers owning, counterparty and cashier agency ids and removes duplicates, so all names
        // come from a single query instead of one lookup per entry.
        var agencyIds = entries.Select(e => e.AgencyId)
            .Concat(entries.Where(e => e.CounterpartyAgencyId.HasValue).Select(e => e.CounterpartyAgencyId!.Value))
            .Concat(entries.Where(e => e.CashierAgencyId.HasValue).Select(e => e.CashierAgencyId!.Value))
            .Distinct()
            .ToList();

        // An empty id list skips the database round trip. The name falls back from Name to Code to
        // the id as text, so an agency that is found never maps to a null name, while an id with
        // no matching row gives a null name on the item.
        var names = agencyIds.Count == 0
            ? new Dictionary<int, string>()
            : await _agencyRepo.QueryAll()
                .Where(a => agencyIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, a => a.Name ?? a.Code ?? a.Id.ToString());

        // The three `out` variables (an, cp, ca) have separate names because they share one
        // initializer scope. Counterparty and cashier names are looked up only when their ids have
        // a value.
        return entries.Select(e => new FranchiseWalletEntryItem
        {
            Id = e.Id,
            AgencyId = e.AgencyId,
            AgencyName = names.TryGetValue(e.AgencyId, out var an) ? an : null,
            OrderId = e.OrderId,
            OrderCode = e.OrderCode,
            EntryType = e.EntryType,
            EntryCode = e.EntryCode,
            EntryName = FranchiseLedgerPlanner.EntryName(e.EntryType),
            Amount = e.Amount,
            IsInformational = e.IsInformational,
            CountsInBalance = FranchiseLedgerPlanner.CountsInBalance(e),
            Status = e.Status,
            StatusName = FranchiseWalletRules.StatusName(e.Status),
            EventType = e.EventType,
            EventName = EventName(e.EventType),
            MoneyComponent = e.MoneyComponent,
            EventAt = e.EventAt,
            PostedAt = e.PostedAt,
            PriceVersionId = e.PriceVersionId,
            PriceVersionCode = e.PriceVersionCode,
            RouteId = e.RouteId,
            ChargeWeightGram = e.ChargeWeightGram,
            Basis = e.Basis,
            CounterpartyAgencyId = e.CounterpartyAgencyId,
            CounterpartyAgencyName = e.CounterpartyAgencyId.HasValue && names.TryGetValue(e.CounterpartyAgencyId.Value, out var cp) ? cp : null,
            CashierUserName = e.CashierUserName,
            CashierAgencyId = e.CashierAgencyId,
            CashierAgencyName = e.CashierAgencyId.HasValue && names.TryGetValue(e.CashierAgencyId.Value, out var ca) ? ca : null,
            ReversalOfEntryId = e.ReversalOfEntryId,
            ReferenceEntryId = e.ReferenceEntryId,
            SettlementId = e.SettlementId,
            Reason = e.Reason,
            CreatedByUserName = e.CreatedByUserName,
            CreatedTime = e.CreatedTime,
            ApprovedByUserName = e.ApprovedByUserName,
            ApprovedAt = e.ApprovedAt,
            SecondApprovedByUserName = e.SecondApprovedByUserName,
            SecondApprovedAt = e.SecondApprovedAt,
            NeedsSecondApproval = e.Status == WalletEntryStatus.PendingApproval && e.ApprovedBy.HasValue
                && FranchiseWalletRules.NeedsDualApproval(e.Amount, threshold),
            OrderRole = e.OrderRole,
            OrderRoleName = OrderRoleName(e.OrderRole),
            BaseAmount = e.BaseAmount,
            BaseIsOfficial = e.BaseIsOfficial,
            BaseLabel = BaseLabel(e.EntryType, e.BaseAmount, e.BaseIsOfficial, e.PayFeeTypeAtEvent, e.EventType),
            PayFeeTypeAtEvent = (int?)e.PayFeeTypeAtEvent,
            PayFeeTypeAtEventName = e.PayFeeTypeAtEvent.HasValue ? EnumHelper.GetDescription(e.PayFeeTypeAtEvent.Value) : null
        }).ToList();
    }

    /// <summary>
    /// Gives the short display label for an order role. A null role or any role not listed gives
    /// null, so the caller can leave the field empty.
    /// </summary>
    public static string? OrderRoleName(FranchiseOrderRole? role)
    {
        return role switch
        {
            FranchiseOrderRole.Origin => "Bán (S)",
            FranchiseOrderRole.Pickup => "Lấy (L)",
            FranchiseOrderRole.Delivery => "Phát (P)",
            FranchiseOrderRole.Reverse => "Phát hoàn (PH)",
            _ => null
        };
    }

    /// Nhãn mốc tính tiền của dòng ví; null khi không có mốc hoặc loại dòng không dùng mốc.
    public static string? BaseLabel(WalletEntryType type, decimal? baseAmount, bool baseIsOfficial,
        Lada.Framework.Data.Enums.OrderFinEnum.PayFeeType? payFeeTypeAtEvent = null,
        WalletEventType? eventType = null)
    {
        // A missing base amount, or a top-up, withdrawal, adjustment, settlement, settlement
        // reversal or transfer line, gets no label at all, even if a base amount is stored.
        if (!baseAmount.HasValue || type is WalletEntryType.TopUp or WalletEntryType.Withdrawal
                                     or WalletEntryType.Adjustment
                                     or WalletEntryType.Settlement
                                     or WalletEntryType.SettlementReversal
                                     or WalletEntryType.Transfer) return null;
        // Formats with the vi-VN group separator and no decimals, so 1234567.6 becomes "1.234.568
        // đ" (rounded, dot-grouped).
        var amountText = baseAmount.Value.ToString("#,##0", CultureInfo.GetCultureInfo("vi-VN")) + " đ";
        // The text before the amount depends on the entry type. A reverse fee cost line gets the
        // same prefix as a reverse COD cost when the event is a successful return or the receiver
        // pays carriage. It gets a longer prefix when the receiver pays carriage and COD.
        // Otherwise it falls back to the generic fare text, which reads official or provisional
        // according to baseIsOfficial, like every other type.
        return type switch
        {
            WalletEntryType.CodCollection => "COD " + amountText,
            WalletEntryType.FeeCollection => "Phí thu hộ " + amountText,
            WalletEntryType.CodCollectionReturn or WalletEntryType.FeeCollectionReturn => "Cước nợ đơn hoàn " + amountText,
            WalletEntryType.ReverseCodCost => "Số thu khi lấy " + amountText,
            WalletEntryType.ReverseFeeCost => (eventType == WalletEventType.ReturnedSuccess
                                               || payFeeTypeAtEvent == Lada.Framework.Data.Enums.OrderFinEnum.PayFeeType.ReceiverPaysCarriage)
                ? "Số thu khi lấy " + amountText
                : (payFeeTypeAtEvent == Lada.Framework.Data.Enums.OrderFinEnum.PayFeeType.ReceiverPaysCarriageAndCod
                    ? "Số thu khi lấy + cước người nhận " + amountText
                    : "Cước " + (baseIsOfficial ? "chính thức" : "tạm tính") + " " + amountText),
            _ => "Cước " + (baseIsOfficial ? "chính thức" : "tạm tính") + " " + amountText
        };
    }

    /// Tên loại sự kiện hiển thị trên Ví
    public static string EventName(WalletEventType t) => t switch
    {
        WalletEventType.Created => "Tạo đơn",
        WalletEventType.CollectedByPOS => "Lấy hàng",
        WalletEventType.StoredAtOrigin => "Nhận hàng từ kho tổng",
        WalletEventType.DeliveredSuccess => "Giao thành công",
        WalletEventType.DeliveryFailed => "Giao thất bại",
        WalletEventType.Cancelled => "Huỷ / chuyển hoàn",
        WalletEventType.Returned => "Về lại kho",
        WalletEventType.ReturnedSuccess => "Hoàn thành công",
        WalletEventType.CollectPayment => "Thu tiền",
        WalletEventType.Adjustment => "Điều chỉnh tay",
        WalletEventType.MonthLock => "Khoá tháng",
        WalletEventType.Dispatched => "Xuất kho cho bưu cục phát",
        WalletEventType.Finalized => "Chốt cước chính thức",
        WalletEventType.Reconciled => "Đối soát với khách gửi",
        WalletEventType.TopUp => "Nạp tiền",
        WalletEventType.Withdrawal => "Rút tiền",
        _ => t.ToString()
    };

    /// <summary>
    /// Must run before saving. The creator fields are written only for new entities, so calling
    /// this with isNew false on an update keeps the original creator.
    /// </summary>
    private static void Stamp(BaseEntity entity, InternalPriceActor actor, DateTimeOffset now, bool isNew)
    {
        // For a new entity, Created and Updated get the same timestamp and actor.
        if (isNew)
        {
            entity.CreatedTime = now;
            entity.CreatedBy = actor.UserId;
            entity.CreatedByUserName = actor.UserName ?? string.Empty;
        }
        // The updater fields are written every time. A null user name is stored as an empty string
        // rather than null.
        entity.UpdatedTime = now;
        entity.UpdatedBy = actor.UserId;
        entity.UpdatedByUserName = actor.UserName ?? string.Empty;
    }

    /// <summary>
    /// Key matching ignores case. The token's text is parsed as a whole int, so "12" gives 12,
    /// while "12.5", a JSON null or text out of int range gives null.
    /// </summary>
    private static int? ReadInt(JObject? p, string key)
    {
        if (p != null && p.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var t)
            && int.TryParse(t?.ToString(), out var v)) return v;
        return null;
    }

    /// <summary>
    /// A value that is absent, empty or only whitespace gives null. Other values come back as the
    /// token's text with no trimming.
    /// </summary>
    private static string? ReadString(JObject? p, string key)
    {
        if (p != null && p.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var t)
            && !string.IsNullOrWhiteSpace(t?.ToString())) return t.ToString();
        return null;
    }

    /// Đọc ngày từ payload, quy về đầu ngày theo giờ VN (+7).
    private static DateTimeOffset? ReadDate(JObject? p, string key)
    {
        // Goes through ReadString, so a blank or missing key ends here with null.
        var s = ReadString(p, key);
        if (s == null) return null;
        // Keeps the calendar date exactly as it was written in the string and discards both the
        // time and the string's own offset. A value at 22:00 with offset +00:00 keeps that same
        // day, then gets midnight at VietnamOffset. Text that does not parse gives null rather
        // than an exception.
        if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return new DateTimeOffset(d.Date, VietnamOffset);
        return null;
    }

    // Nhãn tài khoản ngân hàng, dùng chung với FranchiseNotifier.
    internal static string BankLabel(string? name, string? no, string? holder)
        => FranchiseNotifier.BankLabel(name, no, holder);
}
