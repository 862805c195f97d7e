/*
 * Plans how to bring a platform's ad schedule in line with the schedule stored in LADA. Build
 * first runs Validate on the desired slots. Validate collects every per-slot error and every
 * same-day overlap, and if it finds any, Build returns a result holding only those errors.
 * Otherwise Build calls Compare. Compare matches desired and remote slots by WindowKey and sorts
 * each one into a create, a bid-modifier update, a remove or an unchanged entry. The resulting
 * AdsScheduleDiffResult gives counts, a summary and a description for each operation, built with
 * the shared label formatters.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Ads;


/// <summary>
/// Một khung hiển thị giờ, phía LADA (DTO) lẫn nền tảng (khi đã dịch).
/// </summary>
public class AdsScheduleSlot
{
    public Guid? LocalId { get; set; }
    public string? ExternalId { get; set; }
    public DayOfWeek DayOfWeek { get; set; }
    public int StartHour { get; set; }
    public int StartMinute { get; set; }
    public int EndHour { get; set; }
    public int EndMinute { get; set; }
    public decimal? BidModifier { get; set; }
    /// <summary>
    /// Counts minutes since midnight. An end of 24:00 gives 1440, so a slot that ends at midnight
    /// still compares after any start time on the same day.
    /// </summary>
    public int StartMinuteOfDay => StartHour * 60 + StartMinute;
    public int EndMinuteOfDay => EndHour * 60 + EndMinute;
    public string Label => $"{Infrastructures.DTO.Profiles.AdsMappingProfile.FormatDayOfWeek(DayOfWeek)} {Infrastructures.DTO.Profiles.AdsMappingProfile.FormatTimeRange(StartHour, StartMinute, EndHour, EndMinute)}";
    /// <summary>
    /// Identifies a window by day, start time and end time only. BidModifier is left out, so two
    /// slots with the same window but different modifiers match each other and become one update
    /// instead of a remove plus a create.
    /// </summary>
    public string WindowKey => $"{(int)DayOfWeek}|{StartHour}:{StartMinute}|{EndHour}:{EndMinute}";
    public AdsScheduleSlot() { }
}
public class AdsScheduleOperation
{
    public AdsScheduleOperationKind Kind { get; set; }
    /// <summary>
    /// Any kind other than Create or Update reads as a removal.
    /// </summary>
    public string KindStr => Kind == AdsScheduleOperationKind.Create ? "Thêm" : Kind == AdsScheduleOperationKind.Update ? "Đổi giá thầu" : "Xoá";
    public Guid? LocalId { get; set; }
    public string? ExternalId { get; set; }
    public AdsScheduleSlot Slot { get; set; } = new();
    public decimal? BidModifier { get; set; }
    public bool SetBidModifier => BidModifier.HasValue;
    public decimal? PreviousBidModifier { get; set; }
    public List<string> FieldMaskPaths { get; set; } = [];
    public string Description { get; set; } = string.Empty;
    public AdsScheduleOperation() { }
}
public class AdsScheduleDiffResult
{
    public List<string> Errors { get; set; } = [];
    public List<AdsScheduleOperation> Creates { get; set; } = [];
    public List<AdsScheduleOperation> Updates { get; set; } = [];
    public List<AdsScheduleOperation> Removes { get; set; } = [];
    public List<AdsScheduleSlot> Unchanged { get; set; } = [];
    /// <summary>
    /// A result from Build that failed validation has empty operation lists, so HasChanges is false
    /// there as well.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
    public int OperationCount => Creates.Count + Updates.Count + Removes.Count;
    public bool HasChanges => OperationCount > 0;
    /// <summary>
    /// Operations come in a fixed order: all removes, then all creates, then all updates.
    /// </summary>
    public List<AdsScheduleOperation> AllOperations => Removes.Concat(Creates).Concat(Updates).ToList();
    public List<string> Descriptions => AllOperations.Select(x => x.Description).ToList();
    public string Summary => !HasChanges
        ? "Lịch trên nền tảng đã khớp với LADA, không có gì để đẩy lên."
        : $"Sẽ thêm {Creates.Count}, đổi giá thầu {Updates.Count}, xoá {Removes.Count} khung giờ.";
    public AdsScheduleDiffResult() { }
}
public static class AdsScheduleDiff
{
    public const string BidModifierFieldPath = "bid_modifier";
    /// <summary>
    /// Validate checks both the start minute and the end minute against this list.
    /// </summary>
    private static readonly int[] AllowedMinutes = [0, 15, 30, 45];
    /// <summary>
    /// Điều chỉnh giá thầu mỗi khung Google nhận trong [0.1, 10.0].
    /// </summary>
    public static readonly decimal MinBidModifier = 0.1m;
    public static readonly decimal MaxBidModifier = 10.0m;
    /// <summary>
    /// Kiểm tra lịch LADA có hợp lệ với Google không, liệt kê mọi lỗi thay vì dừng ở cái đầu tiên.
    /// </summary>
    public static List<string> Validate(IEnumerable<AdsScheduleSlot>? desired)
    {
        var errors = new List<string>();
        // A null input is treated as an empty schedule and yields no errors.
        var slots = desired?.ToList() ?? [];
        foreach (var slot in slots)
        {
            // Each check below runs on its own, so one slot can add several messages.
            if (!AllowedMinutes.Contains(slot.StartMinute))
            {
                errors.Add($"{slot.Label}: phút bắt đầu {slot.StartMinute} không hợp lệ — Google chỉ nhận 0, 15, 30 hoặc 45.");
            }
            if (!AllowedMinutes.Contains(slot.EndMinute))
            {
                errors.Add($"{slot.Label}: phút kết thúc {slot.EndMinute} không hợp lệ — Google chỉ nhận 0, 15, 30 hoặc 45.");
            }
            if (slot.StartHour is < 0 or > 23)
            {
                errors.Add($"{slot.Label}: giờ bắt đầu phải trong khoảng 0–23.");
            }
            // An end hour of 24 means end of day, and the check after this one limits it to
            // exactly 24:00.
            if (slot.EndHour is < 1 or > 24)
            {
                errors.Add($"{slot.Label}: giờ kết thúc phải trong khoảng 1–24 (24 = hết ngày).");
            }
            if (slot.EndHour == 24 && slot.EndMinute != 0)
            {
                errors.Add($"{slot.Label}: giờ kết thúc 24 chỉ đi cùng phút 0.");
            }
            // Equal start and end times are rejected as well, so a zero-length slot never passes.
            if (slot.EndMinuteOfDay <= slot.StartMinuteOfDay)
            {
                errors.Add($"{slot.Label}: thời điểm kết thúc phải sau thời điểm bắt đầu.");
            }
            // A null modifier means no adjustment and skips this check. A value of 0 is below the
            // minimum and is rejected.
            if (slot.BidModifier.HasValue && (slot.BidModifier.Value < MinBidModifier || slot.BidModifier.Value > MaxBidModifier))
            {
                errors.Add($"{slot.Label}: hệ số giá thầu {slot.BidModifier.Value} nằm ngoài khoảng " + $"Google cho phép ({MinBidModifier}–{MaxBidModifier}, tức -90% đến +900%). " + "Muốn không điều chỉnh thì để trống, đừng đặt 0.");
            }
        }

        // The overlap search runs over all slots, including those that already failed a field
        // check above.
        errors.AddRange(FindOverlaps(slots));
        return errors;
    }
    /// <summary>
    /// Reports each overlapping pair on the same day once. Take 8:00–10:00, 9:00–11:00 and
    /// 10:00–12:00. The first two overlap because 540 &lt; 600. The scan from the first slot stops
    /// at the third because 600 &gt;= 600. The second and third overlap because 600 &lt; 660.
    /// Windows that only touch are allowed.
    /// </summary>
    private static List<string> FindOverlaps(List<AdsScheduleSlot> slots)
    {
        var errors = new List<string>();
        foreach (var day in slots.GroupBy(x => x.DayOfWeek))
        {
            var ordered = day.OrderBy(x => x.StartMinuteOfDay).ThenBy(x => x.EndMinuteOfDay).ToList();
            for (var i = 0; i < ordered.Count - 1; i++)
            {
                for (var j = i + 1; j < ordered.Count; j++)
                {
                    var First = ordered[i];
                    var Second = ordered[j];
                    // Slots are sorted by start time, so once one starts at or after First's end,
                    // every later slot does too, and the inner scan can stop.
                    if (Second.StartMinuteOfDay >= First.EndMinuteOfDay)
                    {
                        break;
                    }
                    errors.Add($"Hai khung giờ chồng nhau: {First.Label} và {Second.Label}. "
                               + "Google không cho hai khung giờ trùng nhau trong cùng một ngày.");
                }
            }
        }

        return errors;
    }
    /// <summary>
    /// Tính diff giữa mong muốn của LADA (giả định đã hợp lệ) và trạng thái trên nền tảng.
    /// </summary>
    public static AdsScheduleDiffResult Compare(IEnumerable<AdsScheduleSlot>? desired, IEnumerable<AdsScheduleSlot>? remote)
    {
        var result = new AdsScheduleDiffResult();
        var want = desired?.ToList() ?? [];
        var have = remote?.ToList() ?? [];
        // Only the first remote slot for each window is kept here. Later remote duplicates of that
        // window are left for the remove pass.
        var haveBy = new Dictionary<string, AdsScheduleSlot>(StringComparer.Ordinal);
        foreach (var slot in have)
        {
            haveBy.TryAdd(slot.WindowKey, slot);
        }
        // Records the windows that a desired slot claimed, so the remove pass can tell which
        // remote slots are still wanted.
        var matched = new HashSet<string>(StringComparer.Ordinal);
        foreach (var slot in want)
        {
            if (!haveBy.TryGetValue(slot.WindowKey, out var existing))
            {
                result.Creates.Add(BuildCreate(slot));
                continue;
            }
            matched.Add(slot.WindowKey);
            // Uses nullable decimal equality. Two nulls count as equal, and decimals compare by
            // value, so 1.5 and 1.50 match.
            if (slot.BidModifier == existing.BidModifier)
            {
                result.Unchanged.Add(slot);
            }
            else
            {
                result.Updates.Add(BuildUpdate(slot, existing));
            }
        }

        foreach (var slot in have)
        {
            // A remote slot is removed when no desired slot used its window, or when it is a
            // duplicate that lost to the first slot stored for that window. The TryGetValue call
            // always succeeds here, because every remote key was added above.
            if (!matched.Contains(slot.WindowKey) || !haveBy.TryGetValue(slot.WindowKey, out var Survivor) || !ReferenceEquals(Survivor, slot))
            {
                result.Removes.Add(BuildRemove(slot));
            }
        }

        return result;
    }
    /// <summary>
    /// Một bước trong flow: đối soát rồi so với nền tảng. Nếu desired có lỗi thì trả kết quả chỉ chứa lỗi, không đụng đến nền tảng.
    /// </summary>
    public static AdsScheduleDiffResult Build(IEnumerable<AdsScheduleSlot>? desired, IEnumerable<AdsScheduleSlot>? remote)
    {
        var errors = Validate(desired);
        // When validation fails, Compare is skipped, so the result has errors but no operations.
        return errors.Count > 0 ? new AdsScheduleDiffResult { Errors = errors } : Compare(desired, remote);
    }
    private static AdsScheduleOperation BuildCreate(AdsScheduleSlot slot)
    {
        // A create has no ExternalId, because the window does not exist on the platform yet.
        return new AdsScheduleOperation { Kind = AdsScheduleOperationKind.Create, LocalId = slot.LocalId, Slot = slot, BidModifier = slot.BidModifier, Description = "Thêm khung giờ " + slot.Label + DescribeBid(slot.BidModifier) };
    }
    private static AdsScheduleOperation BuildUpdate(AdsScheduleSlot slot, AdsScheduleSlot existing)
    {
        // The new modifier comes from LADA and the previous one from the platform. ExternalId
        // points at the remote slot to change.
        var opr = new AdsScheduleOperation { Kind = AdsScheduleOperationKind.Update, LocalId = slot.LocalId, ExternalId = existing.ExternalId, Slot = slot, BidModifier = slot.BidModifier, PreviousBidModifier = existing.BidModifier };
        // Only the bid modifier path is listed, because a matched window equals the remote one in
        // day and time.
        opr.FieldMaskPaths = [BidModifierFieldPath];
        // When the new modifier is null, the description marks the change as clearing the
        // adjustment.
        opr.Description = $"Đổi giá thầu khung {slot.Label}: {Infrastructures.DTO.Profiles.AdsMappingProfile.FormatBidModifierPercent(existing.BidModifier)} → {Infrastructures.DTO.Profiles.AdsMappingProfile.FormatBidModifierPercent(slot.BidModifier)}" + (slot.BidModifier.HasValue ? string.Empty : " (xoá điều chỉnh)");
        return opr;
    }
    private static AdsScheduleOperation BuildRemove(AdsScheduleSlot slot)
    {
        return new AdsScheduleOperation { Kind = AdsScheduleOperationKind.Remove, LocalId = slot.LocalId, ExternalId = slot.ExternalId, Slot = slot, Description = "Xoá khung giờ " + slot.Label + DescribeBid(slot.BidModifier) };
    }
    /// <summary>
    /// Returns an empty suffix when no modifier is set, so the description leaves out the bid part.
    /// </summary>
    private static string DescribeBid(decimal? bidModifier)
    {
        return bidModifier.HasValue ? ", giá thầu " + Infrastructures.DTO.Profiles.AdsMappingProfile.FormatBidModifierPercent(bidModifier) : string.Empty;
    }
}
