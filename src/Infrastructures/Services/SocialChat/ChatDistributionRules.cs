using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Luật thuần của bộ chia khách MIA – không đụng database, không đụng mạng.
/// Mọi quyết định chia của hệ thống đều phải đi qua lớp này để PO kiểm được
/// bằng cách đưa dữ liệu vào và xem kết quả ra: <c>Decide</c> là một hàm thuần.
/// </summary>
public static class ChatDistributionRules
{
    /// <summary>
    /// Tên luật ghi vào kết quả chia — đúng mã để nhật ký MIA đọc có nghĩa.
    /// </summary>
    public const string RuleStickyCustomer = "sticky-customer";
    public const string RuleLeastLoaded = "least-loaded";
    public const string RuleNoCandidate = "no-candidate";

    /// <summary>
    /// Giám đốc vừa chuyển bằng tay nhưng luật lại chọn nhân viên khác: không chuyển nữa.
    /// </summary>
    public const string RuleLostRace = "lost-race";

    /// <summary>
    /// Trọng số mặc định cho nhân viên chưa được gán trọng số riêng.
    /// </summary>
    public const decimal DefaultWeight = 1m;

    /// <summary>
    /// Quyết định chia một hội thoại — hàm thuần, không chạm database.
    ///
    /// <para>Thứ tự luật:</para>
    /// <list type="number">
    /// <item><description>
    /// <b>Lớp 1–2 — loại phần tử.</b> Mỗi phần tử mang sẵn lý do loại
    /// (<see cref="ChatDistributionCandidate.Exclusion"/>); phần tử đủ điều kiện nhưng
    /// trọng số không dương bị loại với <see cref="ChatCandidateExclusion.WeightZero"/>.
    /// </description></item>
    /// <item><description>
    /// <b>Lớp 3 — khách quen, xếp hạng cứng.</b> Khách đã có nhân viên phụ trách hồ sơ
    /// và người đó còn đủ điều kiện → trả về đúng người đó và dừng; ngược lại chia tiếp.
    /// </description></item>
    /// <item><description>
    /// <b>Lớp 4 — ít việc nhất.</b> <see cref="Score"/> nhỏ nhất, hòa điểm thì ưu tiên người
    /// nhận lần gần nhất lâu hơn, vẫn hòa thì StaffId nhỏ hơn để kết quả chia
    /// tái lập, không ngẫu nhiên.
    /// </description></item>
    /// </list>
    ///
    /// <para>
    /// Không còn phần tử đủ điều kiện thì kết quả là <c>no-candidate</c>, không chia random.
    /// </para>
    /// </summary>
    public static ChatDistributionResult Decide(ChatDistributionInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        // Snapshots are taken for every candidate, excluded or not, so each result carries the
        // full list with reasons for the log and diagnostics page.
        var snapshots = input.Candidates.Select(Snapshot).ToList();
        var duDieuKien = snapshots
            .Where(c => c.ExcludedReason == ChatCandidateExclusion.Eligible)
            .ToList();

        // The sticky rule runs before the empty check so that its note explaining why a returning
        // customer was skipped is kept even when nobody is eligible.
        var (stickyStaffId, note) = ApDungLuatKhachQuen(input, snapshots, duDieuKien);
        if (stickyStaffId.HasValue)
        {
            return new ChatDistributionResult
            {
                ChosenStaffId = stickyStaffId,
                RuleCode = RuleStickyCustomer,
                Note = note,
                Candidates = snapshots,
            };
        }

        if (duDieuKien.Count == 0)
        {
            return new ChatDistributionResult
            {
                ChosenStaffId = null,
                RuleCode = RuleNoCandidate,
                Note = note,
                Candidates = snapshots,
            };
        }

        // Eligible snapshots always have a positive weight, so Score is never null here; the
        // MaxValue fallback only keeps the ordering total. Example: 6 today at weight 2 scores 3,
        // beating 4 today at weight 1.
        var chosen = duDieuKien
            .OrderBy(c => c.Score ?? decimal.MaxValue)
            .ThenBy(c => LanNhanGanNhat(input, c.StaffId))
            .ThenBy(c => c.StaffId)
            .First();

        return new ChatDistributionResult
        {
            ChosenStaffId = chosen.StaffId,
            RuleCode = RuleLeastLoaded,
            Note = note,
            Candidates = snapshots,
        };
    }

    /// <summary>
    /// Chấm điểm một nhân viên — thấp hơn thì được chia trước.
    ///
    /// <para>Công thức:</para>
    /// <code>score = today_count / weight</code>
    ///
    /// <para>
    /// Cùng số việc hôm nay, trọng số cao hơn → điểm thấp hơn → được chia trước.
    /// </para>
    ///
    /// <para>Trả <c>null</c> khi không chấm được: trọng số bằng 0 hoặc âm.</para>
    /// </summary>
    public static decimal? Score(decimal weight, int todayCount)
    {
        // Zero or negative weight gives no score instead of dividing by zero or flipping the order
        // with a negative score.
        if (weight <= 0)
        {
            return null;
        }

        // Decimal division keeps fractions: 5 today at weight 2 scores 2.5, not 2.
        return todayCount / weight;
    }

    /// <summary>
    /// Xác định lý do loại một nhân viên khỏi phép chia, hoặc <see cref="ChatCandidateExclusion.Eligible"/>.
    /// </summary>
    /// <param name="staffId">Nhân viên cần xét.</param>
    /// <param name="khongPhuTrachKenh">StaffId không phụ trách kênh.</param>
    /// <param name="trangThai">Map staffId → <see cref="ChatAgentStatus"/> hiệu lực; staffId không có trong map → Chưa rõ.</param>
    /// <param name="dangGiu">Số hội thoại đang giữ của phần tử.</param>
    /// <param name="tranMo">Trần giữ (cấu hình <c>Chat.Distribution.MaxOpenPerStaff</c>).</param>
    /// <param name="vuaNha">StaffId vừa nhả hội thoại trong cửa sổ cooldown.</param>
    /// <param name="loaiTruThem">StaffId bị loại thêm.</param>
    /// <param name="biCatQuyenXem">StaffId bị cắt quyền xem ở HỘI THOẠI NÀY.</param>
    public static ChatCandidateExclusion LyDoLoai(
        int staffId,
        int khongPhuTrachKenh,
        IReadOnlyDictionary<int, ChatAgentStatus> trangThai,
        int dangGiu,
        int tranMo,
        IReadOnlyCollection<int> vuaNha,
        IReadOnlyCollection<int> loaiTruThem,
        IReadOnlyCollection<int> biCatQuyenXem)
    {
        // Bị cắt quyền xem hội thoại này: xét trước tiên, dù nhân viên vẫn Đang làm việc.
        if (biCatQuyenXem.Contains(staffId))
        {
            // Checked first, so a revoked viewer is reported as VisibilityDenied even when other
            // rules would also exclude them.
            return ChatCandidateExclusion.VisibilityDenied;
        }

        // Không phụ trách kênh: sẽ không bao giờ chọn được, dù nhân sự đó vẫn đang Đang làm việc.
        if (staffId == khongPhuTrachKenh)
        {
            // Only one staff id can be marked out of channel scope per call.
            return ChatCandidateExclusion.NotInChannelScope;
        }

        // Bị loại thêm.
        if (loaiTruThem.Contains(staffId))
        {
            // Extra exclusions are reported with the cooldown reason, so the log cannot tell them
            // apart from a recent release.
            return ChatCandidateExclusion.ReleaseCooldown;
        }

        // Theo trạng thái hiệu lực; staffId không có trong map coi như Chưa rõ.
        ChatAgentStatus status;
        status = trangThai.TryGetValue(staffId, out ChatAgentStatus mapped)
            ? mapped
            : ChatAgentStatus.Unknown;
        // A staff id missing from the map becomes Unknown, and TuTrangThai maps that to Resigned,
        // so they are excluded.
        if (!ChatAgentAvailability.NhanKhachMoiDuoc(status))
        {
            return TuTrangThai(status);
        }

        // Trần giữ xét trước cooldown.
        if (dangGiu >= tranMo)
        {
            // The cap is inclusive: with a cap of 30, holding exactly 30 already excludes. When
            // both apply, the cap is reported rather than cooldown.
            return ChatCandidateExclusion.OverOpenCap;
        }

        return vuaNha.Contains(staffId)
            ? ChatCandidateExclusion.ReleaseCooldown
            : ChatCandidateExclusion.Eligible;
    }

    /// <summary>
    /// Áp dụng luật khách quen. Trả <c>null</c> khi không có khách hoặc người phụ trách
    /// không còn đủ điều kiện: hội thoại sẽ rơi xuống chia theo luật ít việc nhất;
    /// nguyên nhân bỏ qua rút được từ <see cref="ChatCandidateSnapshot.ExcludedReason"/>.
    /// </summary>
    private static (int? StaffId, string Note) ApDungLuatKhachQuen(
        ChatDistributionInput input,
        IReadOnlyList<ChatCandidateSnapshot> snapshots,
        IReadOnlyList<ChatCandidateSnapshot> duDieuKien)
    {
        if (input.IsAnonymous)
        {
            // Anonymous is checked before HasCustomer so the note names the more specific cause.
            return (null, "Hội thoại ẩn danh — nền tảng không cấp định danh bền vững nên không gắn được khách hàng, luật khách quen không áp dụng.");
        }

        if (!input.HasCustomer)
        {
            return (null, "Hội thoại chưa gắn khách hàng — luật khách quen không áp dụng.");
        }

        // A zero or negative id is treated the same as no assigned staff member.
        if (!input.StickyStaffId.HasValue || input.StickyStaffId.Value <= 0)
        {
            return (null, "Khách hàng chưa có nhân viên phụ trách hồ sơ — luật khách quen không áp dụng.");
        }

        var sticky = input.StickyStaffId.Value;
        if (duDieuKien.Any(c => c.StaffId == sticky))
        {
            return (sticky, $"Khách quen — trả về đúng nhân viên đang phụ trách hồ sơ khách (#{sticky}).");
        }

        var snapshot = snapshots.FirstOrDefault(c => c.StaffId == sticky);
        // A sticky staff member missing from the candidate list is reported as not in channel
        // scope.
        var exclusion = snapshot == null ? ChatCandidateExclusion.NotInChannelScope : snapshot.ExcludedReason;

        return (null,
            $"Khách quen là nhân viên #{sticky} nhưng không đủ điều kiện " +
            $"({MoTaLyDo(exclusion)}) — chuyển sang luật ít việc nhất.");
    }

    private static ChatCandidateSnapshot Snapshot(ChatDistributionCandidate candidate)
    {
        var exclusion = candidate.Exclusion;

        // Đủ điều kiện nhưng trọng số không dương: loại với lý do trọng số bằng không.
        if (exclusion == ChatCandidateExclusion.Eligible && candidate.Weight <= 0)
        {
            // Only an Eligible candidate is relabelled, so an earlier exclusion reason is never
            // overwritten by WeightZero.
            exclusion = ChatCandidateExclusion.WeightZero;
        }

        // Score is kept even for excluded candidates so the log shows their load; it is null only
        // when the weight is not positive.
        var score = Score(candidate.Weight, candidate.TodayCount);

        return new ChatCandidateSnapshot
        {
            StaffId = candidate.StaffId,
            Weight = candidate.Weight,
            OpenCount = candidate.OpenCount,
            TodayCount = candidate.TodayCount,
            Score = score,
            ExcludedReason = exclusion,
        };
    }

    private static DateTimeOffset LanNhanGanNhat(ChatDistributionInput input, int staffId)
    {
        // If staff ids repeat, the first matching candidate's LastAssignedAt is used.
        var candidate = input.Candidates.FirstOrDefault(c => c.StaffId == staffId);
        return candidate?.LastAssignedAt ?? DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Mô tả lý do không chia — để ghi nhật ký phần tử chia và để trang chẩn đoán chia khách cho Admin/Quản lý xem hội thoại.
    /// </summary>
    public static string MoTaLyDo(ChatCandidateExclusion reason) => reason switch
    {
        ChatCandidateExclusion.Eligible => "đủ điều kiện",
        ChatCandidateExclusion.NotInChannelScope => "không phụ trách kênh này",
        ChatCandidateExclusion.OutsideWorkingHours => "ngoài giờ làm việc",
        ChatCandidateExclusion.Busy => "đang bận",
        ChatCandidateExclusion.StepAway => "đang ra ngoài",
        ChatCandidateExclusion.Leave => "đang nghỉ",
        ChatCandidateExclusion.PauseIncomingDisabled => "đang bị tạm ngưng chia khách",
        ChatCandidateExclusion.Resigned => "đã nghỉ việc hoặc không tra được",
        ChatCandidateExclusion.OverOpenCap => "đã đủ trần hội thoại đang giữ",
        ChatCandidateExclusion.ReleaseCooldown => "vừa nhả chính hội thoại này",
        ChatCandidateExclusion.WeightZero => "trọng số bằng không",
        ChatCandidateExclusion.VisibilityDenied => "đã bị thu hồi quyền xem hội thoại này",
        _ => "không đủ điều kiện",
    };

    /// <summary>
    /// Trạng thái hiệu lực → lý do loại phần tử.
    /// <c>Unknown</c> bị loại như đã nghỉ việc hoặc không tra được.
    /// </summary>
    public static ChatCandidateExclusion TuTrangThai(ChatAgentStatus status) => status switch
    {
        ChatAgentStatus.Working => ChatCandidateExclusion.Eligible,
        ChatAgentStatus.Busy => ChatCandidateExclusion.Busy,
        ChatAgentStatus.StepAway => ChatCandidateExclusion.StepAway,
        ChatAgentStatus.OnLeave => ChatCandidateExclusion.Leave,
        ChatAgentStatus.PauseIncomingDisabled => ChatCandidateExclusion.PauseIncomingDisabled,
        ChatAgentStatus.OutsideWorkingHours => ChatCandidateExclusion.OutsideWorkingHours,
        ChatAgentStatus.Unknown => ChatCandidateExclusion.Resigned,
        _ => ChatCandidateExclusion.Resigned,
    };
}
