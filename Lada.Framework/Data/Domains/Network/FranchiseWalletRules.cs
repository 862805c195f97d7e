using System.Globalization;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Quy tắc ví bưu cục nhượng quyền: mặc định cấu hình, kiểm tra cấu hình và điều chỉnh tay, duyệt
/// hai người, điều kiện xuất hàng và rút tiền, phân bổ nợ cước trả hàng.
/// </summary>
public static class FranchiseWalletRules
{
    public const decimal DefaultMinBalance = 0m;
    public const decimal DefaultWarningThreshold = 1_000_000m;
    public const decimal DefaultWithdrawMin = 100_000m;
    public const int DefaultWithdrawPerDay = 1;
    public const int MinReasonLength = 5;

    /// <summary>Entry types staff may add by hand (and approve).</summary>
    public static readonly IReadOnlySet<WalletEntryType> ManualTypes = new HashSet<WalletEntryType>
    {
        WalletEntryType.Adjustment,
        WalletEntryType.ShippingFee,
        WalletEntryType.CodCollection,
        WalletEntryType.FeeCollection,
        WalletEntryType.ReverseCodCost,
        WalletEntryType.ReverseFeeCost
    };

    public static string StatusName(WalletEntryStatus status) => EnumHelper.GetDescription(status);

    /// <summary>A debt line with no debt status yet is open.</summary>
    public static string DebtStatusName(FranchiseReturnFeeDebtStatus? status) =>
        EnumHelper.GetDescription(status ?? FranchiseReturnFeeDebtStatus.Open);

    /// <summary>The calendar day of a date (the time of day dropped).</summary>
    public static DateTime VietnamDay(DateTime date) => DateTime.SpecifyKind(date.Date, DateTimeKind.Unspecified);

    /// <summary>Lines at or above the threshold (either sign) need two approvers; 0 turns it off.</summary>
    public static bool NeedsDualApproval(decimal amount, decimal threshold) => threshold > 0 && Math.Abs(amount) >= threshold;

    public static bool IsBelowWarning(decimal balance, decimal warningThreshold) => balance < warningThreshold;

    public static List<string> ValidateAdjustment(WalletEntryType entryType, decimal amount, string? reason)
    {
        var errors = new List<string>();
        if (!ManualTypes.Contains(entryType)) errors.Add("Loại dòng này không được nhập tay.");
        if (amount == 0) errors.Add("Số tiền phải khác 0.");
        if (decimal.Round(amount, 0) != amount) errors.Add("Số tiền phải là số đồng chẵn.");
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < MinReasonLength)
            errors.Add($"Lý do tối thiểu {MinReasonLength} ký tự.");
        return errors;
    }

    /// <summary>
    /// Checks a wallet configuration. A business unit (ban kinh doanh) keeps no money in its
    /// wallet, so it needs no bank account for withdrawals.
    /// </summary>
    public static List<string> ValidateConfig(bool isBusinessUnit, decimal minBalance, decimal warningThreshold,
        decimal withdrawMin, int withdrawPerDay, decimal holdAmount,
        string? bankAccountNo, string? bankName, string? bankHolder, string? virtualAccountNo)
    {
        var errors = new List<string>();
        if (minBalance < 0) errors.Add("Số dư tối thiểu không được âm.");
        if (warningThreshold < minBalance) errors.Add("Ngưỡng cảnh báo phải không nhỏ hơn số dư tối thiểu.");
        if (withdrawMin < 0) errors.Add("Số rút tối thiểu không được âm.");
        if (withdrawPerDay < 0) errors.Add("Số lần rút mỗi ngày không được âm.");
        if (holdAmount < 0) errors.Add("Số tạm giữ không được âm.");
        var anyBank = !string.IsNullOrWhiteSpace(bankAccountNo) || !string.IsNullOrWhiteSpace(bankName) || !string.IsNullOrWhiteSpace(bankHolder);
        if (!isBusinessUnit || anyBank)
        {
            if (string.IsNullOrWhiteSpace(bankAccountNo)) errors.Add("Thiếu số tài khoản ngân hàng nhận tiền rút.");
            else if (!bankAccountNo.Trim().All(char.IsDigit)) errors.Add("Số tài khoản chỉ gồm chữ số.");
            if (string.IsNullOrWhiteSpace(bankName)) errors.Add("Thiếu tên ngân hàng.");
            if (string.IsNullOrWhiteSpace(bankHolder)) errors.Add("Thiếu tên chủ tài khoản.");
        }
        if (!string.IsNullOrWhiteSpace(virtualAccountNo) && !virtualAccountNo.Trim().All(char.IsLetterOrDigit))
            errors.Add("Số tài khoản định danh chỉ gồm chữ và số.");
        return errors;
    }

    /// <summary>
    /// One approval of a pending manual line: the creator may not approve it, and above the
    /// threshold the second approver must be someone else holding the approve right.
    /// </summary>
    public static (FranchiseAdjustmentDecision Decision, string? Error) Decide(FranchiseWalletEntry entry, int userId,
        bool canApprove, bool canSecondApprove, decimal threshold)
    {
        if (entry.Status != WalletEntryStatus.PendingApproval && entry.Status != WalletEntryStatus.Provisional)
            return (FranchiseAdjustmentDecision.Rejected, "Dòng này không chờ duyệt.");
        if (!canApprove) return (FranchiseAdjustmentDecision.Rejected, "Bạn không có quyền duyệt điều chỉnh Ví.");
        if (entry.CreatedBy == userId) return (FranchiseAdjustmentDecision.Rejected, "Người tạo không tự duyệt dòng của mình.");
        if (!NeedsDualApproval(entry.Amount, threshold)) return (FranchiseAdjustmentDecision.Approved, null);
        if (entry.ApprovedBy is null) return (FranchiseAdjustmentDecision.FirstApproved, null);
        if (entry.ApprovedBy == userId) return (FranchiseAdjustmentDecision.Rejected, "Người duyệt thứ hai phải khác người duyệt thứ nhất.");
        if (!canSecondApprove) return (FranchiseAdjustmentDecision.Rejected, "Cần người có quyền duyệt Ví duyệt lần hai.");
        return (FranchiseAdjustmentDecision.Approved, null);
    }

    public static FranchiseOutboundDecision CanOutbound(decimal balance, decimal holdAmount, decimal required,
        bool blockOutbound, bool codBelowFeeBlocked)
    {
        var available = balance - holdAmount;
        var missing = Math.Max(0m, required - available);
        if (codBelowFeeBlocked)
            return new FranchiseOutboundDecision(false, true, required, available, missing,
                "Đơn thu hộ thấp hơn cước: hình thức trả cước chưa hợp lệ.");
        if (missing <= 0) return new FranchiseOutboundDecision(true, false, required, available, 0m, null);
        var reason = $"Ví thiếu {Money(missing)} (cần {Money(required)}, khả dụng {Money(available)}).";
        return new FranchiseOutboundDecision(!blockOutbound, true, required, available, missing, reason);
    }

    /// <summary>
    /// At most balance less hold less the minimum balance; at least the withdraw minimum; no more
    /// than the daily count.
    /// </summary>
    public static FranchiseWithdrawDecision DecideWithdraw(decimal balance, decimal holdAmount, decimal amount,
        decimal withdrawMin, decimal minBalance, int countToday, int withdrawPerDay)
    {
        var max = Math.Max(0m, balance - holdAmount - minBalance);
        if (amount <= 0) return new FranchiseWithdrawDecision(false, "Số tiền rút phải lớn hơn 0.", max);
        if (amount < withdrawMin) return new FranchiseWithdrawDecision(false, $"Số rút tối thiểu {Money(withdrawMin)}.", max);
        if (withdrawPerDay > 0 && countToday >= withdrawPerDay)
            return new FranchiseWithdrawDecision(false, $"Đã đủ {withdrawPerDay} lần rút trong ngày.", max);
        if (amount > max) return new FranchiseWithdrawDecision(false, $"Vượt số được rút. Số tối đa được rút: {Money(max)}.", max);
        return new FranchiseWithdrawDecision(true, null, max);
    }

    /// <summary>
    /// Offsets the sender's open debts against the orders' payouts, oldest debt first (by entry
    /// id), each debt whole onto the first order whose remaining payout covers it.
    /// </summary>
    public static Dictionary<int, List<FranchiseReturnFeeDebt>> AllocateReturnFeeDebts(
        IEnumerable<(int OrderId, decimal BookedTotal)> orders, IEnumerable<FranchiseReturnFeeDebt> debts)
    {
        var remaining = orders.Where(o => o.BookedTotal > 0).ToDictionary(o => o.OrderId, o => o.BookedTotal);
        var result = new Dictionary<int, List<FranchiseReturnFeeDebt>>();
        foreach (var debt in debts.Where(d => d.Amount > 0).OrderBy(d => d.EntryId))
        {
            foreach (var orderId in remaining.Keys.OrderBy(k => k).ToList())
            {
                if (remaining[orderId] < debt.Amount) continue;
                remaining[orderId] -= debt.Amount;
                if (!result.TryGetValue(orderId, out var list)) result[orderId] = list = [];
                list.Add(debt);
                break;
            }
        }
        return result;
    }

    private static string Money(decimal value) => value.ToString("#,##0", CultureInfo.GetCultureInfo("vi-VN")) + " đ";
}
