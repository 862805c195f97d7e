/*
 * Models a weekly working schedule at a fixed UTC offset and answers three questions: whether an
 * instant is working time, how many working minutes lie between two instants, and which absolute
 * ranges are working shifts. Instances come only from factories. Parse reads company settings
 * leniently and falls back to defaults. ForStaff builds a staff schedule strictly, and on bad data
 * returns the always-open schedule tagged Invalid with joined messages. ValidateStaffInput checks
 * raw strings before saving and hands back normalized values. The constructor precomputes per-day
 * and per-week minutes so WorkingMinutesBetween can count from a fixed epoch in whole weeks.
 */
using Lada.Framework.Data.Domains.SocialChat;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Giờ làm việc dùng cho Chat. Ngày làm việc dùng mã 2 = Thứ 2 ... 8 = Chủ nhật.
/// </summary>
public sealed class ChatWorkingHours
{
    /// <summary>
    /// Shared by ForStaff and ValidateStaffInput, so stored data and fresh input report the same
    /// text for a half-filled shift.
    /// </summary>
    private const string MissingStartOrEndMessage =
        "Cần nhập đủ cả giờ bắt đầu và giờ kết thúc làm việc. Muốn bỏ giờ làm riêng thì để trống cả hai.";

    private const string HalfBreakMessage =
        "Giờ nghỉ trưa cần đủ cả giờ bắt đầu và giờ kết thúc, hoặc để trống cả hai nếu không nghỉ trưa.";

    /// <summary>
    /// Each factory passes a newly built set, so an instance never shares its set with another;
    /// IsWorkingTime, ShiftRangesBetween and the minute counters all test membership here.
    /// </summary>
    private readonly HashSet<DayOfWeek> _workingDays;

    /// <summary>
    /// 08:00–17:30 with lunch 12:00–13:00, Monday to Saturday, UTC+7: 570 − 60 = 510 minutes a day
    /// and 6 × 510 = 3060 a week; Parse and NormalizeOffset fall back to these values.
    /// </summary>
    public static ChatWorkingHours Default { get; } = new(
        new TimeSpan(8, 0, 0),
        new TimeSpan(17, 30, 0),
        new TimeSpan(12, 0, 0),
        new TimeSpan(13, 0, 0),
        [
            DayOfWeek.Monday,
            DayOfWeek.Tuesday,
            DayOfWeek.Wednesday,
            DayOfWeek.Thursday,
            DayOfWeek.Friday,
            DayOfWeek.Saturday,
        ],
        TimeSpan.FromHours(7));

    public TimeSpan Start { get; }

    public TimeSpan End { get; }

    /// <summary>
    /// True for an always-open schedule and for a staff shift entered as ending at 23:59 or 24:00,
    /// which ForStaff stores as a full day.
    /// </summary>
    public bool EndsAtEndOfDay => End >= OneDay;

    /// <summary>
    /// When set, IsWorkingTime, WorkingMinutesBetween and ShiftRangesBetween skip all day and break
    /// logic.
    /// </summary>
    public bool IsAlwaysOpen { get; }

    public TimeSpan? BreakStart { get; }

    public TimeSpan? BreakEnd { get; }

    /// <summary>
    /// False when there is no break, since a lifted comparison with null is false.
    /// </summary>
    public bool BreakEndsAtEndOfDay => BreakEnd >= OneDay;

    /// <summary>
    /// A single fixed offset with no daylight-saving rules; every instant is shifted by it before
    /// its day and time are read.
    /// </summary>
    public TimeSpan Offset { get; }

    public IReadOnlyCollection<DayOfWeek> WorkingDays => _workingDays;

    /// <summary>
    /// Phân tích giờ lưu trong cấu hình doanh nghiệp. Giá trị hỏng được thay
    /// bằng mặc định.
    /// </summary>
    public static ChatWorkingHours Parse(
        string? start,
        string? end,
        string? breakStart,
        string? breakEnd,
        string? workingDays,
        int offsetHours)
    {
        // Start and end fall back one at a time, so start "9:00" with an unreadable end gives
        // 09:00–17:30.
        var resolvedStart = ParseTime(start) ?? Default.Start;
        var resolvedEnd = ParseTime(end) ?? Default.End;

        // Giờ kết thúc phải sau giờ bắt đầu; nếu không thì dùng mặc định.
        if (resolvedEnd <= resolvedStart)
        {
            // Both ends are reset together, so start "18:00" with no end (18:00 vs 17:30) becomes
            // 08:00–17:30 rather than a mixed pair.
            resolvedStart = Default.Start;
            resolvedEnd = Default.End;
        }

        var resolvedBreakStart = ParseTime(breakStart);
        var resolvedBreakEnd = ParseTime(breakEnd);

        // A missing break means no break, not the default lunch; a parsed break is not checked
        // against the shift here, because DayPieces and BreakOverlapMinutes clamp it.
        if (resolvedBreakStart is null || resolvedBreakEnd is null ||
            resolvedBreakEnd <= resolvedBreakStart)
        {
            resolvedBreakStart = null;
            resolvedBreakEnd = null;
        }

        // Empty input, or input with no readable code, yields Monday to Saturday.
        var resolvedWorkingDays = ParseWorkingDays(workingDays);
        // Whole hours only; anything beyond ±14 becomes UTC+7.
        var resolvedOffset = offsetHours >= -14 && offsetHours <= 14
            ? TimeSpan.FromHours(offsetHours)
            : Default.Offset;

        return new ChatWorkingHours(
            resolvedStart,
            resolvedEnd,
            resolvedBreakStart,
            resolvedBreakEnd,
            resolvedWorkingDays,
            resolvedOffset);
    }

    /// <summary>Tạo lịch mở cửa 24/7 — lịch hiệu lực khi doanh nghiệp không đặt giờ làm việc.</summary>
    public static ChatWorkingHours CreateAlwaysOpen(TimeSpan offset)
    {
        // Ends at a full day on all seven days with no break, so per-day minutes are 1440 and
        // per-week 10080, though IsAlwaysOpen bypasses them.
        return new ChatWorkingHours(
            TimeSpan.Zero,
            OneDay,
            null,
            null,
            new HashSet<DayOfWeek>(Enum.GetValues<DayOfWeek>()),
            NormalizeOffset(offset),
            isAlwaysOpen: true);
    }

    /// <summary>
    /// Lịch hiệu lực của nhân viên: chọn lịch riêng nếu có, không thì lịch luôn mở cửa.
    /// Dữ liệu lỗi đồng thời trả
    /// <see cref="ChatStaffWorkingHoursState.Invalid"/> để giao diện hiển thị rõ thay vì âm thầm
    /// coi là mở cửa 24/7.
    /// </summary>
    public static ChatStaffWorkingHours ForStaff(ChatAgentPresence? presence, TimeSpan offset)
    {
        // No presence record counts as no own schedule rather than an error.
        return presence is null
            ? ChatStaffWorkingHours.NotSet(CreateAlwaysOpen(offset))
            : ForStaff(
                presence.WorkStart,
                presence.WorkEnd,
                presence.BreakStart,
                presence.BreakEnd,
                presence.WorkingDays,
                offset);
    }

    /// <summary>
    /// Overload phục vụ lưu khi tạo/sửa nhân viên, không cần có thực thể
    /// <c>ChatAgentPresence</c>. Ngày lưu là mã của Frontend (2–8).
    /// </summary>
    public static ChatStaffWorkingHours ForStaff(
        TimeSpan? workStart,
        TimeSpan? workEnd,
        TimeSpan? breakStart,
        TimeSpan? breakEnd,
        string? workingDays,
        TimeSpan offset)
    {
        // Used as the effective schedule in both the NotSet and the Invalid result.
        var doanhNghiep = CreateAlwaysOpen(offset);

        // Bỏ trống cả giờ bắt đầu lẫn kết thúc nghĩa là không có lịch riêng; nếu
        // bỏ trống chỉ một bên thì coi là chưa xong và không âm thầm lấy mặc định.
        if (workStart is null && workEnd is null)
        {
            return ChatStaffWorkingHours.NotSet(doanhNghiep);
        }

        // Every problem is gathered so the Invalid result shows them all in one space-joined
        // message.
        List<string> errors = [];

        if (workStart is null || workEnd is null)
        {
            errors.Add(MissingStartOrEndMessage);
        }

        if ((breakStart is null) != (breakEnd is null))
        {
            errors.Add(HalfBreakMessage);
        }

        // Stored values are rechecked because they need not have passed ValidateStaffInput; the
        // loop stops at the first bad value so the message appears once.
        foreach (var moc in new[] { workStart, workEnd, breakStart, breakEnd })
        {
            if (moc is { } gio && (gio < TimeSpan.Zero || gio >= OneDay))
            {
                errors.Add("Có mốc giờ nằm ngoài 00:00–23:59.");
                break;
            }
        }

        // Unlike Parse there is no fallback: an empty or bad day list is an error.
        var soNgay = ParseStrictDayCodes(workingDays, errors);
        // CheckOrder only compares pairs where both values are present, so a missing value is
        // reported once, by the checks above.
        CheckOrder(workStart, workEnd, breakStart, breakEnd, errors);

        if (errors.Count > 0)
        {
            return ChatStaffWorkingHours.Invalid(doanhNghiep, string.Join(" ", errors));
        }

        // An end of 23:59 or later becomes a full day so the last minute counts: 08:00–23:59 turns
        // into 08:00–24:00, 960 minutes before the break. The break end is stretched only when the
        // shift end was, so the break still ends with the shift.
        var end = workEnd!.Value >= EndOfDayInput ? OneDay : workEnd.Value;
        TimeSpan? breakEndValue = breakEnd is { } breakEndInput && breakEndInput >= EndOfDayInput && end == OneDay
            ? OneDay
            : breakEnd;

        // The codes in soNgay have already passed ParseStrictDayCodes, so DayOfWeekFromCode does
        // not throw here.
        var hours = new ChatWorkingHours(
            workStart!.Value,
            end,
            breakStart,
            breakEndValue,
            soNgay.Select(DayOfWeekFromCode).ToHashSet(),
            NormalizeOffset(offset),
            isAlwaysOpen: false);
        return ChatStaffWorkingHours.Own(hours);
    }

    /// <summary>
    /// Kiểm tra dữ liệu nhập trước khi lưu nhân viên. Đây là luật lưu cứng dùng chung cho API,
    /// không phụ thuộc Frontend đã trim/chuẩn hoá hay chưa.
    /// </summary>
    public static ChatStaffWorkingHoursValidation ValidateStaffInput(
        string? workStart,
        string? workEnd,
        string? breakStart,
        string? breakEnd,
        string? workingDays)
    {
        // Whitespace-only input counts as empty.
        var hasStart = !string.IsNullOrWhiteSpace(workStart);
        var hasEnd = !string.IsNullOrWhiteSpace(workEnd);

        if (!hasStart && !hasEnd)
        {
            // Both work times blank means remove the own schedule; the break and day inputs are
            // not checked in that case.
            return ChatStaffWorkingHoursValidation.Clear;
        }

        List<string> errors = [];

        if (!hasStart || !hasEnd)
        {
            errors.Add(MissingStartOrEndMessage);
        }

        // The example is placed in the error text if the value does not parse.
        TimeSpan? start = hasStart
            ? ParseInputTime(workStart, "Giờ bắt đầu làm việc", "08:00", errors)
            : null;

        TimeSpan? end = hasEnd
            ? ParseInputTime(workEnd, "Giờ kết thúc làm việc", "17:30", errors)
            : null;

        var hasBreakStart = !string.IsNullOrWhiteSpace(breakStart);
        var hasBreakEnd = !string.IsNullOrWhiteSpace(breakEnd);

        TimeSpan? lunchStart = hasBreakStart
            ? ParseInputTime(breakStart, "Giờ bắt đầu nghỉ trưa", "12:00", errors)
            : null;

        TimeSpan? lunchEnd = hasBreakEnd
            ? ParseInputTime(breakEnd, "Giờ kết thúc nghỉ trưa", "13:00", errors)
            : null;

        // Checked on presence, not on parse success, so "ab" with an empty partner gives both a
        // format error and this one.
        if (hasBreakStart != hasBreakEnd)
        {
            errors.Add(HalfBreakMessage);
        }

        var days = ParseStrictDayCodes(workingDays, errors);
        CheckOrder(start, end, lunchStart, lunchEnd, errors);

        // Values are returned only when there are no errors, so the null-forgiving reads are
        // reached only when start and end parsed. A 24:00 end is returned as 23:59. Days come back
        // deduplicated and ascending, so " 8, 2,2 " becomes "2,8".
        return errors.Count > 0
            ? ChatStaffWorkingHoursValidation.Failed(errors)
            : ChatStaffWorkingHoursValidation.Valid(
                start!.Value,
                end!.Value,
                lunchStart,
                lunchEnd,
                string.Join(",", days.Select(so => so.ToString(System.Globalization.CultureInfo.InvariantCulture))));
    }

    /// <summary>
    /// Private, so only the factories above set these values.
    /// </summary>
    private ChatWorkingHours(
        TimeSpan start,
        TimeSpan end,
        TimeSpan? breakStart,
        TimeSpan? breakEnd,
        HashSet<DayOfWeek> workingDays,
        TimeSpan offset,
        bool isAlwaysOpen = false)
    {
        Start = start;
        End = end;
        BreakStart = breakStart;
        BreakEnd = breakEnd;
        _workingDays = workingDays;
        Offset = offset;
        IsAlwaysOpen = isAlwaysOpen;

        // Giờ nghỉ nằm trong khung giờ làm việc nên trừ thẳng khi tính ngày đủ.
        _minutesPerWorkingDay = (end - start).TotalMinutes
            - BreakOverlapMinutes(start, end, breakStart, breakEnd);
        // Weekly total is per-day minutes times the number of working days, e.g. 510 × 6 = 3060
        // for Default.
        _minutesPerWeek = _minutesPerWorkingDay * workingDays.Count;
    }

    /// <summary>Có đang trong giờ làm việc lúc thời điểm tuyệt đối này không.</summary>
    public bool IsWorkingTime(DateTimeOffset at)
    {
        if (IsAlwaysOpen)
        {
            return true;
        }

        // The day and time of day are read in the schedule's own offset, not the caller's.
        var local = at.ToOffset(Offset);
        if (!_workingDays.Contains(local.DayOfWeek))
        {
            return false;
        }

        var time = local.TimeOfDay;
        // Half-open [Start, End); with End at a full day every time of day passes the upper bound.
        if (time < Start || time >= End)
        {
            return false;
        }

        // The break is half-open as well, so with a 12:00–13:00 break 12:00 is off and 13:00 is
        // working.
        return BreakStart is not { } breakStart
            || BreakEnd is not { } breakEnd
            || !(time >= breakStart && time < breakEnd);
    }

    /// <summary>
    /// Số phút làm việc đã trôi qua giữa hai thời điểm, tính trên lịch này.
    /// </summary>
    public double WorkingMinutesBetween(DateTimeOffset from, DateTimeOffset to)
    {
        // Equal or reversed instants give zero, not a negative count.
        if (to <= from)
        {
            return 0;
        }

        if (IsAlwaysOpen)
        {
            return (to - from).TotalMinutes;
        }

        // Both ends are turned into running totals from one epoch and subtracted, so the cost does
        // not grow with the length of the span.
        return Math.Max(0, WorkingMinutesSinceEpoch(to) - WorkingMinutesSinceEpoch(from));
    }

    /// <summary>
    /// Các đoạn thời gian tuyệt đối nằm trong giờ làm việc (tách quanh giờ nghỉ) giữa hai
    /// thời điểm.
    /// </summary>
    public IReadOnlyList<ChatTimeRange> ShiftRangesBetween(DateTimeOffset from, DateTimeOffset to)
    {
        List<ChatTimeRange> ranges = [];
        if (to <= from)
        {
            return ranges;
        }

        if (IsAlwaysOpen)
        {
            ranges.Add(new ChatTimeRange(from, to));
            return ranges;
        }

        // Days are walked one by one in local dates from both ends inclusive, so this cost does
        // grow with the span.
        var localFrom = from.ToOffset(Offset).Date;
        var localTo = to.ToOffset(Offset).Date;

        for (var date = localFrom; date <= localTo; date = date.AddDays(1))
        {
            if (!_workingDays.Contains(date.DayOfWeek))
            {
                continue;
            }

            foreach (var (pieceStart, pieceEnd) in DayPieces())
            {
                // A piece ending at a full day yields midnight of the next local day.
                var rangeStart = new DateTimeOffset(date + pieceStart, Offset);
                var rangeEnd = new DateTimeOffset(date + pieceEnd, Offset);

                // Each piece is clipped to [from, to]. With Default and Monday 10:00–12:30, the
                // morning piece becomes 10:00–12:00 and the afternoon piece would be 13:00–12:30,
                // so the check below drops it.
                if (rangeStart < from)
                {
                    rangeStart = from;
                }

                if (rangeEnd > to)
                {
                    rangeEnd = to;
                }

                if (rangeEnd > rangeStart)
                {
                    ranges.Add(new ChatTimeRange(rangeStart, rangeEnd));
                }
            }
        }

        return ranges;
    }

    /// <summary>
    /// Gives one or two pieces per working day. A break is used only if it overlaps the shift; a
    /// break at the shift start leaves just the later piece, so 08:00–09:00 inside 08:00–17:30
    /// yields only 09:00–17:30.
    /// </summary>
    private IEnumerable<(TimeSpan Start, TimeSpan End)> DayPieces()
    {
        if (BreakStart is { } lunchFrom
            && BreakEnd is { } lunchTo
            && lunchTo > lunchFrom
            && lunchFrom < End
            && lunchTo > Start)
        {
            if (lunchFrom > Start)
            {
                yield return (Start, lunchFrom);
            }

            if (lunchTo < End)
            {
                yield return (lunchTo, End);
            }
            yield break;
        }

        yield return (Start, End);
    }

    /// <summary>
    /// The epoch, 0001-01-01, is a Monday, so each 7-day block from it holds each weekday once and
    /// costs _minutesPerWeek. Leftover days start on the same weekdays as the epoch. With Default,
    /// day 9 is a Wednesday: 1 × 3060 + Monday 510 + Tuesday 510 + 120 minutes by 10:00 = 4200.
    /// </summary>
    private double WorkingMinutesSinceEpoch(DateTimeOffset at)
    {
        var local = at.ToOffset(Offset);
        var daysFromEpoch = (local.Date - Epoch).Days;

        var fullWeeks = daysFromEpoch / 7;
        var partialDays = daysFromEpoch % 7;

        var minutes = fullWeeks * _minutesPerWeek;

        for (var i = 0; i < partialDays; i++)
        {
            minutes += WholeDayMinutes(Epoch.AddDays(i).DayOfWeek);
        }

        minutes += PartialDayMinutes(local.DayOfWeek, local.TimeOfDay);
        return minutes;
    }

    private double WholeDayMinutes(DayOfWeek dayOfWeek)
    {
        return !_workingDays.Contains(dayOfWeek) ? 0 : _minutesPerWorkingDay;
    }

    private double PartialDayMinutes(DayOfWeek dayOfWeek, TimeSpan timeOfDay)
    {
        if (!_workingDays.Contains(dayOfWeek))
        {
            return 0;
        }

        // Time is clamped to [Start, End]: with Default, 12:30 gives 270 − 30 minutes of lunch =
        // 240.
        var clamped = timeOfDay < Start ? Start : timeOfDay > End ? End : timeOfDay;

        var worked = (clamped - Start).TotalMinutes
            - BreakOverlapMinutes(Start, clamped, BreakStart, BreakEnd);

        return Math.Max(0, worked);
    }

    private static double BreakOverlapMinutes(
        TimeSpan windowStart,
        TimeSpan windowEnd,
        TimeSpan? breakStart,
        TimeSpan? breakEnd)
    {
        if (breakStart is not { } start || breakEnd is not { } end)
        {
            return 0;
        }

        // Intersection of the break with the window; zero when they do not overlap or there is no
        // break.
        var overlapStart = start > windowStart ? start : windowStart;
        var overlapEnd = end < windowEnd ? end : windowEnd;

        return overlapEnd <= overlapStart ? 0 : (overlapEnd - overlapStart).TotalMinutes;
    }

    private static TimeSpan? ParseTime(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var trimmed = raw.Trim();

        // Accepts "08:00" and "8:00"; the hh specifier stops at 23, so "24:00" fails here and
        // ParseInputTime handles it.
        if (!TimeSpan.TryParseExact(
                trimmed,
                [@"hh\:mm", @"h\:mm"],
                System.Globalization.CultureInfo.InvariantCulture,
                out var time))
        {
            return null;
        }

        return time >= TimeSpan.Zero && time < TimeSpan.FromDays(1) ? time : null;
    }

    private static HashSet<DayOfWeek> ParseWorkingDays(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new HashSet<DayOfWeek>(Default._workingDays);
        }

        var days = new HashSet<DayOfWeek>();
        // Unreadable or out-of-range pieces are skipped silently and duplicates merge, so
        // "2,x,9,4" gives Monday and Wednesday.
        foreach (var piece in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(
                    piece,
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var code)
                && DayOfWeekFromCodeOrNull(code) is { } day)
            {
                days.Add(day);
            }
        }

        return days.Count == 0 ? new HashSet<DayOfWeek>(Default._workingDays) : days;
    }

    /// <summary>Chuyển mã ngày của Frontend (2–8) sang <see cref="DayOfWeek"/> của .NET.</summary>
    private static DayOfWeek? DayOfWeekFromCodeOrNull(int code)
    {
        return code switch
        {
            2 => DayOfWeek.Monday,
            3 => DayOfWeek.Tuesday,
            4 => DayOfWeek.Wednesday,
            5 => DayOfWeek.Thursday,
            6 => DayOfWeek.Friday,
            7 => DayOfWeek.Saturday,
            8 => DayOfWeek.Sunday,
            _ => null
        };
    }

    /// <summary>
    /// Throws instead of returning null; only called with codes already checked.
    /// </summary>
    private static DayOfWeek DayOfWeekFromCode(int code)
    {
        return DayOfWeekFromCodeOrNull(code)
            ?? throw new ArgumentOutOfRangeException(nameof(code), code, "Mã ngày làm chỉ từ 2 đến 8.");
    }

    private static TimeSpan? ParseInputTime(string? raw, string label, string example, List<string> errors)
    {
        // Checked before ParseTime, which rejects 24:00; the stored result is the same as typing
        // 23:59.
        if (raw?.Trim() == "24:00")
        {
            return EndOfDayInput;
        }

        var value = ParseTime(raw);
        if (value is null)
        {
            errors.Add($"{label} phải có dạng HH:mm, ví dụ {example}.");
        }

        return value;
    }

    /// <summary>
    /// The sorted set removes duplicates and orders the codes for the saved string.
    /// </summary>
    private static SortedSet<int> ParseStrictDayCodes(string? raw, List<string> errors)
    {
        SortedSet<int> codes = [];

        if (!string.IsNullOrWhiteSpace(raw))
        {
            foreach (var mảnh in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!int.TryParse(mảnh, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var so)
                    || DayOfWeekFromCodeOrNull(so) is null)
                {
                    errors.Add("Ngày làm việc chỉ nhận các mã từ 2 (Thứ Hai) đến 8 (Chủ Nhật).");
                    // Stops at the first bad piece. Returning here also skips the empty-list check
                    // below, so only one day message is added.
                    return codes;
                }

                codes.Add(so);
            }
        }

        if (codes.Count == 0)
        {
            errors.Add("Chọn ít nhất một ngày làm việc.");
        }

        return codes;
    }

    private static void CheckOrder(
        TimeSpan? start,
        TimeSpan? end,
        TimeSpan? breakStart,
        TimeSpan? breakEnd,
        List<string> errors)
    {
        // Break containment is checked only against a shift that is itself in order.
        var hasBounds = false;

        if (start is { } gioBatDau && end is { } gioKetThuc)
        {
            if (gioBatDau >= gioKetThuc)
            {
                errors.Add("Giờ bắt đầu làm việc phải sớm hơn giờ kết thúc — ca qua đêm chưa được hỗ trợ.");
            }
            else
            {
                hasBounds = true;
            }
        }

        if (breakStart is not { } batDauNghi || breakEnd is not { } ketThucNghi)
        {
            return;
        }

        if (batDauNghi >= ketThucNghi)
        {
            errors.Add("Giờ bắt đầu nghỉ trưa phải sớm hơn giờ kết thúc nghỉ trưa.");
        }
        else if (hasBounds)
        {
            // Containment is inclusive, so a break may touch either edge: 12:00–17:30 inside
            // 08:00–17:30 passes, but covering both edges is rejected below.
            if (batDauNghi < start!.Value || ketThucNghi > end!.Value)
            {
                errors.Add("Giờ nghỉ trưa phải nằm trong giờ làm việc.");
            }
            else if (batDauNghi == start.Value && ketThucNghi == end.Value)
            {
                errors.Add("Giờ nghỉ trưa không được phủ kín cả ca làm việc.");
            }
        }
    }

    private static TimeSpan NormalizeOffset(TimeSpan offset)
    {
        // Múi giờ hợp lệ nằm trong khoảng ±14 giờ và là số phút tròn; giá trị khác dùng mặc định.
        return offset >= TimeSpan.FromHours(-14) && offset <= TimeSpan.FromHours(14) && offset.Ticks % TimeSpan.TicksPerMinute == 0
            ? offset
            : Default.Offset;
    }

    /// <summary>Mốc lưu cho đầu vào 24:00; từ mốc này trở đi được coi là hết ngày.</summary>
    public static readonly TimeSpan EndOfDayInput = new(23, 59, 0);

    /// <summary>
    /// Must stay declared before AlwaysOpen, because static initializers run in order and
    /// CreateAlwaysOpen reads OneDay and Default.
    /// </summary>
    private static readonly TimeSpan OneDay = TimeSpan.FromDays(1);

    /// <summary>Doanh nghiệp không đặt giờ làm việc — coi như luôn mở cửa.</summary>
    public static ChatWorkingHours AlwaysOpen { get; } = CreateAlwaysOpen(TimeSpan.FromHours(7));

    /// <summary>
    /// A Monday; WorkingMinutesSinceEpoch counts whole weeks from it.
    /// </summary>
    private static readonly DateTime Epoch = new(1, 1, 1);
    /// <summary>
    /// Set once in the constructor and read by WholeDayMinutes and WorkingMinutesSinceEpoch.
    /// </summary>
    private readonly double _minutesPerWorkingDay;
    private readonly double _minutesPerWeek;
}

/// <summary>
/// Hours is always the schedule to apply; State says how it was chosen, and Problem is set only by
/// Invalid.
/// </summary>
public sealed record ChatStaffWorkingHours(
    ChatWorkingHours Hours,
    ChatStaffWorkingHoursState State,
    string? Problem)
{
    /// <summary>
    /// False for both NotSet and Invalid, even though both carry the always-open schedule.
    /// </summary>
    public bool HasOwnWorkingHours => State == ChatStaffWorkingHoursState.Own;

    public static ChatStaffWorkingHours NotSet(ChatWorkingHours alwaysOpen)
    {
        return new ChatStaffWorkingHours(alwaysOpen, ChatStaffWorkingHoursState.NotSet, null);
    }

    public static ChatStaffWorkingHours Own(ChatWorkingHours hours)
    {
        return new ChatStaffWorkingHours(hours, ChatStaffWorkingHoursState.Own, null);
    }

    public static ChatStaffWorkingHours Invalid(ChatWorkingHours alwaysOpen, string problem)
    {
        return new ChatStaffWorkingHours(alwaysOpen, ChatStaffWorkingHoursState.Invalid, problem);
    }
}

/// <summary>
/// One of three outcomes: Clear (remove the own schedule), Failed (errors) or Valid (normalized
/// values to store).
/// </summary>
public sealed class ChatStaffWorkingHoursValidation
{
    /// <summary>
    /// Shared instance with no errors and no values.
    /// </summary>
    public static ChatStaffWorkingHoursValidation Clear { get; } = new(
        Array.Empty<string>(),
        true,
        null,
        null,
        null,
        null,
        null);

    private ChatStaffWorkingHoursValidation(
        IReadOnlyList<string> errors,
        bool isClear,
        TimeSpan? workStart,
        TimeSpan? workEnd,
        TimeSpan? breakStart,
        TimeSpan? breakEnd,
        string? workingDays)
    {
        Errors = errors;
        IsClear = isClear;
        WorkStart = workStart;
        WorkEnd = workEnd;
        BreakStart = breakStart;
        BreakEnd = breakEnd;
        WorkingDays = workingDays;
    }

    internal static ChatStaffWorkingHoursValidation Failed(IReadOnlyList<string> errors)
    {
        return new ChatStaffWorkingHoursValidation(errors, false, null, null, null, null, null);
    }

    internal static ChatStaffWorkingHoursValidation Valid(
        TimeSpan workStart,
        TimeSpan workEnd,
        TimeSpan? breakStart,
        TimeSpan? breakEnd,
        string? workingDays)
    {
        // Not clear, so callers can tell a schedule to store from a request to remove one.
        return new ChatStaffWorkingHoursValidation(
            Array.Empty<string>(),
            false,
            workStart,
            workEnd,
            breakStart,
            breakEnd,
            workingDays);
    }

    public IReadOnlyList<string> Errors { get; }
    /// <summary>
    /// True for Clear as well as Valid, so read IsClear before reading the values.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
    public bool IsClear { get; }
    public TimeSpan? WorkStart { get; }
    public TimeSpan? WorkEnd { get; }
    public TimeSpan? BreakStart { get; }
    public TimeSpan? BreakEnd { get; }
    public string? WorkingDays { get; }
}
