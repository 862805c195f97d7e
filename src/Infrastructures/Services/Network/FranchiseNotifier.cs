/*
 * Sends in-app notifications about the franchise network: approvals of internal price versions and
 * their coming effective dates, published settlement slips and their confirmation deadlines, and
 * franchise wallet events such as order holds, withdrawals, deposits, low balances and broken
 * invariants. Each public Notify method first works out recipient user ids. RecipientsAsync
 * resolves users of given agencies plus the agency managers, and RoleHolders resolves company-wide
 * roles. If no user is found, the method returns 0 without sending; otherwise it passes a type
 * code and a string dictionary to INotificationService.SendToUsersAsync and returns the number of
 * users targeted. Reminder methods call RemindedTodayAsync first, which looks for markers from
 * ReminderMarks in the ActionData of notifications already sent. Every method catches its own
 * exceptions, logs them and returns 0 or the count so far.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Domains.Notifications;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Infrastructures.Services.Network;
using Lada.Framework.Infrastructures.Services.Notifications;
using Soldevel.BackEnd.Infrastructures.Services.Notifications;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Thông báo mạng bưu cục:
/// • Duyệt bảng giá nội bộ / bảng giá sắp có hiệu lực (nhắc 1 lần/ngày/version).
/// • Phát hành phiếu đối soát và nhắc hạn xác nhận → bưu cục đó.
/// • Ví bưu cục: giữ đơn, rút, nạp, số dư thấp, lệch bất biến.
/// </summary>
public class FranchiseNotifier : IFranchiseNotifier
{
    /// <summary>
    /// Shared culture for "dd/MM/yyyy" dates and "#,##0" amounts; vi-VN groups thousands with dots,
    /// so 1234567 becomes "1.234.567".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Vi =
        System.Globalization.CultureInfo.GetCultureInfo("vi-VN");

    /// <summary>
    /// Nhóm quyền nhận cảnh báo lệch bất biến ví.
    /// </summary>
    public static readonly string[] InvariantRecipientRoles = ["FranchiseWallet.Manage", "FranchiseWallet.Config"];

    /// <summary>
    /// Used for recipient lookups, agency lookups and the same-day reminder check against stored
    /// notifications.
    /// </summary>
    private readonly LadaDbContext _db;
    private readonly INotificationService _notifications;
    private readonly ILogger<FranchiseNotifier> _logger;

    public FranchiseNotifier(LadaDbContext db, INotificationService notifications,
        ILogger<FranchiseNotifier> logger)
    {
        _db = db;
        _notifications = notifications;
        _logger = logger;
    }

    /// <summary>
    /// Has no same-day check, so each call sends again; DaysLeft goes out as an empty string
    /// because null is passed to PriceData.
    /// </summary>
    public async Task<int> NotifyInternalPriceApprovedAsync(
        InternalPriceVersion version, IReadOnlyCollection<int> agencyIds)
    {
        try
        {
            // The one-element collection becomes the params roles array; users are holders of this
            // role inside the given agencies, plus those agencies' managers.
            var users = await RecipientsAsync(agencyIds, ["InternalPrice.View"]);
            if (users.Count == 0) return 0;
            await _notifications.SendToUsersAsync("INTERNAL_PRICE_APPROVED", users,
                PriceData("INTERNAL_PRICE_APPROVED", version, null));
            // The returned count is the number of users handed to the notification service, not a
            // count of confirmed deliveries.
            return users.Count;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Thông báo duyệt bảng giá nội bộ {Code} lỗi", version.VersionCode);
            return 0;
        }
    }

    /// <summary>
    /// Sends at most once per version per local day: the check matches the "Type" and "VersionId"
    /// pairs that PriceData writes, so renaming either key would stop the check from finding
    /// earlier sends.
    /// </summary>
    public async Task<int> NotifyInternalPriceEffectiveSoonAsync(
        InternalPriceVersion version, IReadOnlyCollection<int> agencyIds, int daysLeft)
    {
        try
        {
            // 1 lần/ngày/version: đánh dấu theo ID version.
            if (await RemindedTodayAsync("INTERNAL_PRICE_EFFECTIVE_SOON", "VersionId", version.Id))
                return 0;
            var users = await RecipientsAsync(agencyIds, ["InternalPrice.View"]);
            if (users.Count == 0) return 0;
            await _notifications.SendToUsersAsync("INTERNAL_PRICE_EFFECTIVE_SOON", users,
                PriceData("INTERNAL_PRICE_EFFECTIVE_SOON", version, daysLeft));
            return users.Count;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Nhắc bảng giá nội bộ sắp áp dụng {Code} lỗi", version.VersionCode);
            return 0;
        }
    }

    /// <summary>
    /// Targets only the slip's own agency, with users holding FranchiseSettlement.Confirm plus that
    /// agency's manager; there is no same-day check here.
    /// </summary>
    public async Task<int> NotifySettlementPublishedAsync(FranchiseSettlement settlement)
    {
        try
        {
            var users = await RecipientsAsync([settlement.AgencyId], ["FranchiseSettlement.Confirm"]);
            if (users.Count == 0) return 0;
            await _notifications.SendToUsersAsync("FRANCHISE_SETTLEMENT_PUBLISHED", users,
                SettlementData("FRANCHISE_SETTLEMENT_PUBLISHED", settlement));
            return users.Count;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Thông báo phát hành phiếu đối soát {Code} lỗi", settlement.Code);
            return 0;
        }
    }

    /// <summary>
    /// Picks non-deleted Awaiting slips whose ConfirmDeadline equals today.Date, so a caller
    /// passing a time of day still matches the deadline date. The result is the sum of recipients
    /// over all slips, so a manager of two agencies with slips due is counted twice.
    /// </summary>
    public async Task<int> NotifySettlementAutoConfirmSoonAsync(DateTime today)
    {
        // Declared outside the try so slips already notified stay counted if a later slip fails;
        // if the initial query throws, the method returns 0.
        var sent = 0;
        try
        {
            var pending = await _db.Set<FranchiseSettlement>().AsNoTracking()
                .Where(s => !s.IsDeleted
                         && s.Status == FranchiseSettlementStatus.Awaiting
                         && s.ConfirmDeadline == today.Date)
                .ToListAsync();
            foreach (var s in pending)
            {
                // Lỗi của một phiếu không chặn các phiếu còn lại.
                try
                {
                    // Keyed by SettlementId, so a scheduler that runs several times in one day
                    // reminds each slip once.
                    if (await RemindedTodayAsync("FRANCHISE_SETTLEMENT_AUTO_CONFIRM_SOON", "SettlementId", s.Id))
                        continue;
                    var users = await RecipientsAsync([s.AgencyId], ["FranchiseSettlement.Confirm"]);
                    if (users.Count == 0) continue;
                    await _notifications.SendToUsersAsync("FRANCHISE_SETTLEMENT_AUTO_CONFIRM_SOON",
                        users, SettlementData("FRANCHISE_SETTLEMENT_AUTO_CONFIRM_SOON", s));
                    sent += users.Count;
                }
                catch (Exception exOne)
                {
                    _logger.LogError(exOne, "Nhắc hạn xác nhận phiếu {Code} lỗi", s.Code);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Nhắc hạn xác nhận phiếu đối soát lỗi");
        }
        return sent;
    }

    /// <summary>
    /// Non-positive seller or order ids return 0 before any database call. A null orderCode becomes
    /// an empty string in the payload.
    /// </summary>
    public async Task<int> NotifyOrderHoldAsync(int sellerAgencyId, int orderId,
        string? orderCode, string message)
    {
        try
        {
            // The OrderId pair in the payload below is the same key the same-day check searches
            // for, which keeps repeated scans from resending the hold notice.
            if (sellerAgencyId <= 0 || orderId <= 0) return 0;
            // 1 lần/đơn/ngày (chống lặp mỗi lần quét nếu vẫn thiếu ví).
            if (await RemindedTodayAsync("FRANCHISE_WALLET_ORDER_HOLD", "OrderId", orderId))
                return 0;
            var users = await RecipientsAsync([sellerAgencyId], ["FranchiseWallet.View"]);
            if (users.Count == 0) return 0;
            await _notifications.SendToUsersAsync("FRANCHISE_WALLET_ORDER_HOLD", users,
                new Dictionary<string, string>
                {
                    ["Type"] = "FRANCHISE_WALLET_ORDER_HOLD",
                    ["OrderId"] = orderId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["OrderCode"] = orderCode ?? string.Empty,
                    ["Message"] = message,
                });
            return users.Count;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Thông báo giữ hàng đơn {OrderId} cho bưu cục {Agency} lỗi", orderId, sellerAgencyId);
            return 0;
        }
    }

    /// <summary>
    /// Recipients are all FranchiseWallet.Treasury holders, with no agency filter and no agency
    /// managers added; the wallet amount and bank details come from the withdrawal record.
    /// </summary>
    public async Task<int> NotifyWithdrawalRequestedAsync(
        FranchiseWalletWithdrawal withdrawal, string agencyName)
    {
        try
        {
            // Người nhận: nhóm quyền kế toán quỹ.
            var holders = await RoleHolders.GetUserIdsAsync(_db, ["FranchiseWallet.Treasury"]);
            // Distinct removes repeated ids in the holder list, so each user gets one notification
            // and the returned count has no duplicates.
            var users = holders.Distinct().ToList();
            if (users.Count == 0) return 0;
            await _notifications.SendToUsersAsync("FRANCHISE_WALLET_WITHDRAWAL_REQUESTED", users,
                new Dictionary<string, string>
                {
                    ["Type"] = "FRANCHISE_WALLET_WITHDRAWAL_REQUESTED",
                    ["WithdrawalId"] = withdrawal.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["AgencyId"] = withdrawal.AgencyId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["AgencyName"] = agencyName,
                    ["Amount"] = MoneyLabel(withdrawal.Amount),
                    ["BankLabel"] = BankLabel(withdrawal.BankName, withdrawal.BankAccountNo, withdrawal.BankHolder),
                });
            return users.Count;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Thông báo lệnh rút {Id} cho kế toán quỹ lỗi", withdrawal.Id);
            return 0;
        }
    }

    /// <summary>
    /// Goes back to the withdrawal's agency. StatusLabel maps Paid, Rejected and Canceled to their
    /// labels, and any other status, including one added later to the enum, falls back to "chờ
    /// chuyển".
    /// </summary>
    public async Task<int> NotifyWithdrawalResultAsync(
        FranchiseWalletWithdrawal withdrawal, string message)
    {
        try
        {
            // Báo lại bưu cục thụ hưởng.
            var users = await RecipientsAsync([withdrawal.AgencyId], ["FranchiseWallet.View", "FranchiseWallet.Withdraw"]);
            if (users.Count == 0) return 0;
            await _notifications.SendToUsersAsync("FRANCHISE_WALLET_WITHDRAWAL_RESULT", users,
                new Dictionary<string, string>
                {
                    ["Type"] = "FRANCHISE_WALLET_WITHDRAWAL_RESULT",
                    ["WithdrawalId"] = withdrawal.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Amount"] = MoneyLabel(withdrawal.Amount),
                    ["StatusLabel"] = withdrawal.Status switch
                    {
                        FranchiseWithdrawalStatus.Paid => "đã chuyển tiền",
                        FranchiseWithdrawalStatus.Rejected => "bị từ chối",
                        FranchiseWithdrawalStatus.Canceled => "đã huỷ",
                        _ => "chờ chuyển",
                    },
                    ["Message"] = message,
                });
            return users.Count;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Thông báo kết quả lệnh rút {Id} lỗi", withdrawal.Id);
            return 0;
        }
    }

    /// <summary>
    /// Balance is whatever the caller passes, formatted like the amount. ValueDate uses
    /// day/month/year order, so a value date of 5 March renders as "05/03/…".
    /// </summary>
    public async Task<int> NotifyDepositRecordedAsync(FranchiseWalletDeposit deposit, decimal balance)
    {
        try
        {
            // Báo lại chủ ví + thu ngân để đối chiếu.
            var users = await RecipientsAsync([deposit.AgencyId], ["FranchiseWallet.View", "FranchiseWallet.Withdraw"]);
            if (users.Count == 0) return 0;
            await _notifications.SendToUsersAsync("FRANCHISE_WALLET_DEPOSIT_RECORDED", users,
                new Dictionary<string, string>
                {
                    ["Type"] = "FRANCHISE_WALLET_DEPOSIT_RECORDED",
                    ["DepositId"] = deposit.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["Amount"] = MoneyLabel(deposit.Amount),
                    ["ValueDate"] = deposit.ValueDate.ToString("dd/MM/yyyy", Vi),
                    ["Balance"] = MoneyLabel(balance),
                });
            return users.Count;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Thông báo ghi nhận nạp {Id} lỗi", deposit.Id);
            return 0;
        }
    }

    /// <summary>
    /// There is no same-day check, so how often this fires is up to the caller. An unknown agency
    /// id returns 0 before any recipients are resolved.
    /// </summary>
    public async Task<int> NotifyLowBalanceAsync(int agencyId, decimal balance, decimal threshold)
    {
        try
        {
            if (agencyId <= 0) return 0;
            var ag = await _db.Set<Agency>().AsNoTracking()
                .Where(a => a.Id == agencyId)
                .Select(a => new { a.Name, a.Code, a.ParentId })
                .FirstOrDefaultAsync();
            // Name and Code are read here for the AgencyName fallback: Name first, then Code, then
            // "#id", so agency 12 with neither becomes "#12".
            if (ag == null) return 0;
            var users = await RecipientsAsync([agencyId], ["FranchiseWallet.View"]);
            // Only a parent whose AgencyType value is 4 and whose ManagerId is set contributes its
            // manager.
            if (ag.ParentId > 0)
            {
                // + BQL của bưu cục cha (loại 4).
                var manager = await _db.Set<Agency>().AsNoTracking()
                    .Where(a => a.Id == ag.ParentId && (int)a.AgencyType == 4 && a.ManagerId > 0)
                    .Select(a => a.ManagerId)
                    .FirstOrDefaultAsync();
                // The list from RecipientsAsync is already distinct, so this check keeps the
                // parent manager from being counted twice when they also manage or work in the
                // child agency.
                if (manager > 0 && !users.Contains(manager))
                    users.Add(manager);
            }
            if (users.Count == 0) return 0;
            await _notifications.SendToUsersAsync("FRANCHISE_WALLET_LOW_BALANCE", users,
                new Dictionary<string, string>
                {
                    ["Type"] = "FRANCHISE_WALLET_LOW_BALANCE",
                    ["AgencyId"] = agencyId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["AgencyName"] = ag.Name ?? ag.Code ?? $"#{agencyId}",
                    ["Balance"] = MoneyLabel(balance),
                    ["Threshold"] = MoneyLabel(threshold),
                });
            return users.Count;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Thông báo số dư thấp ví bưu cục {Agency} lỗi", agencyId);
            return 0;
        }
    }

    /// <summary>
    /// Recipients are holders of both InvariantRecipientRoles groups, regardless of agency. A null
    /// orderCode falls back to "#orderId" here, not to an empty string as in NotifyOrderHoldAsync.
    /// </summary>
    public async Task<int> NotifyInvariantBrokenAsync(int orderId, string? orderCode, string message)
    {
        try
        {
            var holders = await RoleHolders.GetUserIdsAsync(_db, InvariantRecipientRoles);
            var users = holders.Distinct().ToList();
            if (users.Count == 0) return 0;
            await _notifications.SendToUsersAsync("FRANCHISE_WALLET_INVARIANT", users,
                new Dictionary<string, string>
                {
                    ["Type"] = "FRANCHISE_WALLET_INVARIANT",
                    ["OrderId"] = orderId.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["OrderCode"] = orderCode ?? $"#{orderId}",
                    ["Message"] = message,
                });
            return users.Count;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Thông báo lệch bất biến đơn {OrderId} lỗi", orderId);
            return 0;
        }
    }

    /// <summary>"1.234.567 đ" đồng thuần.</summary>
    public static string MoneyLabel(decimal v) => v.ToString("#,##0", Vi) + " đ";

    /// <summary>"Tên ngân hàng · STK · Chủ hưởng" - chỉ lấy phần có dữ liệu.</summary>
    public static string BankLabel(string? bank, string? account, string? holder)
    {
        // Blank or whitespace-only parts are dropped and the rest are trimmed, so ("Bank", " 0123
        // ", null) gives "Bank · 0123".
        var parts = new[] { bank, account, holder }
            .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()).ToList();
        // When all three parts are blank, the fallback label is shown instead of an empty string.
        return parts.Count > 0 ? string.Join(" · ", parts) : "tài khoản chưa khai";
    }

    /// <summary>
    /// Đã nhắc `type` cho `{key}={id}` từ đầu ngày hôm nay (giờ VN): tìm marker
    /// "Type":"X" và "key":"Y" trong ActionData của thông báo đã gửi.
    /// </summary>
    private async Task<bool> RemindedTodayAsync(string type, string key, int id)
    {
        // Converts the current UTC instant to the offset, then takes that local date at midnight
        // with the same offset as the start of "today".
        var now = DateTimeOffset.UtcNow.ToOffset(FranchiseSettlementRules.VietnamOffset);
        var from = new DateTimeOffset(now.Date, FranchiseSettlementRules.VietnamOffset);
        // For type "X", key "OrderId" and id 42, the markers are "Type":"X" and "OrderId":"42".
        // The closing quote keeps id 42 from matching "OrderId":"420".
        var marks = ReminderMarks(type, key, id);
        var typeMark = marks[0];
        var idMark = marks[1];
        // Matches any stored notification sent since local midnight, whichever user received it.
        // The check is therefore per item, not per recipient, and both markers only need to occur
        // somewhere in the same ActionData.
        return await _db.Set<Notification>().AsNoTracking()
            .AnyAsync(n => n.SentAt >= from
                        && n.ActionData != null
                        && n.ActionData.Contains(typeMark)
                        && n.ActionData.Contains(idMark));
    }

    /// <summary>
    /// Marker tìm trong ActionData: [0] = "Type":"type", [1] = "key":"id".
    /// </summary>
    public static string[] ReminderMarks(string type, string key, int id)
        => ["\"Type\":\"" + type + "\"",
            $"\"{key}\":\"{id.ToString(System.Globalization.CultureInfo.InvariantCulture)}\""];

    /// <summary>Validate agencyIds > 0 + distinct → tra UserIds thuộc bưu cục + nhóm quyền, cộng BQL bưu cục (dedup).</summary>
    private async Task<List<int>> RecipientsAsync(IReadOnlyCollection<int> agencyIds, params string[] roles)
    {
        // Non-positive ids are dropped and duplicates removed; an empty result returns an empty
        // list before any database query.
        var ids = agencyIds.Where(a => a > 0).Distinct().ToList();
        if (ids.Count == 0) return [];
        // The holder ids are put into a list so the user query can filter on them with Contains.
        var holders = (await RoleHolders.GetUserIdsAsync(_db, roles)).ToList();
        // Users must be non-deleted, belong to one of the agencies and appear among the role
        // holders.
        var inAgencies = await _db.Users.AsNoTracking()
            .Where(u => !u.IsDeleted && u.AgencyId != null && ids.Contains(u.AgencyId.Value)
                     && holders.Contains(u.Id))
            .Select(u => u.Id)
            .ToListAsync();
        // + BQL bưu cục (Agency.ManagerId).
        var managers = await _db.Set<Agency>().AsNoTracking()
            .Where(a => ids.Contains(a.Id) && a.ManagerId > 0)
            .Select(a => a.ManagerId)
            .ToListAsync();
        // Agency managers are added without any role or deletion filter. Zero ids are removed and
        // the merged list is made distinct, and the caller receives a mutable list that
        // NotifyLowBalanceAsync appends to.
        return [.. inAgencies.Concat(managers).Where(x => x > 0).Distinct()];
    }

    /// <summary>DaysLeft rỗng khi không truyền số ngày.</summary>
    public static Dictionary<string, string> PriceData(string type, InternalPriceVersion v, int? daysLeft) => new()
    {
        ["Type"] = type,
        ["VersionId"] = v.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["VersionCode"] = v.VersionCode,
        ["KindName"] = InternalPriceRules.KindName(v.Kind),
        ["EffectiveFrom"] = v.EffectiveFrom.ToString("dd/MM/yyyy", Vi),
        ["ScopeLabel"] = v.ScopeType == InternalPriceScopeType.Global ? "toàn mạng" : "bản riêng của bưu cục",
        ["DaysLeft"] = daysLeft?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
    };

    /// <summary>Dữ liệu phiếu đối soát: mã, kỳ, số tiền ròng, hạn xác nhận.</summary>
    public static Dictionary<string, string> SettlementData(string type, FranchiseSettlement s) => new()
    {
        ["Type"] = type,
        ["SettlementId"] = s.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["Code"] = s.Code,
        ["PeriodLabel"] = $"{s.Period % 100:00}/{s.Period / 100}", // Period là số YYYYMM → "MM/YYYY"
        ["NetAmount"] = NetLabel(s.NetAmount),
        ["Deadline"] = s.ConfirmDeadline?.ToString("dd/MM/yyyy", Vi) ?? string.Empty,
    };

    /// <summary>"5.000.000 đ" + hướng thanh toán (dương = công ty trả bưu cục).</summary>
    public static string NetLabel(decimal net) => Math.Abs(net).ToString("#,##0", Vi) + " đ"
        + (net > 0 ? " (VANTRIX trả bưu cục)" : net < 0 ? " (bưu cục trả VANTRIX)" : string.Empty);
}
