/*
 * Handles a chat staff member's presence: reading a combined view, setting self statuses with time
 * limits, manager suspension, optional own working hours, and moving open conversations to others.
 * Manager entry points pass TrongPhamViAsync before anything else, and the self entry points skip
 * it because actor and staff are the same user. Every write follows one order: validate the input,
 * get the presence row from NapHoacTaoAsync, call Stamp, save through
 * _presenceRepository.UpdateAsync, then log with GhiNhatKyAsync. A Leave that is long enough hands
 * the staff member's open conversations to others through UyQuyenTamAsync. Switching from Leave
 * back to Active calls TraLaiUyQuyenAsync.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Hiện thực trạng thái nhận khách.
/// </summary>
public partial class ChatAgentPresenceService : IChatAgentPresenceService
{
    private const string RoleFounder = "Founder";
    private const string RoleDistributionManage = "ChatDistribution.Manage";
    private const int DefaultReportDays = 1;
    private const int MaxReportStaff = 200;
    private const int ExpirySweepLimit = 200;
    private const string SystemActorName = "Hệ thống";
    /// <summary>Số mã ngày trong tuần tối đa.</summary>
    private const int MaxWorkingDayCodes = 7;
    private readonly IRepository<ChatAgentPresence> _presenceRepository;
    private readonly IRepository<ChatAgentPresenceLog> _presenceLogRepository;
    private readonly IRepository<ChatConversation> _conversationRepository;
    private readonly IRepository<ChatConversationAssignment> _assignmentRepository;
    private readonly IRepository<ChatChannelStaff> _channelStaffRepository;
    private readonly IUserRepository<User> _userRepository;
    private readonly IUserRoleResolver _userRoleResolver;
    private readonly IChatAgentAvailabilityResolver _availabilityResolver;
    private readonly IChatPresenceSettings _settings;
    private readonly IChatStaffDirectory _staffDirectory;
    private readonly IChatChannelStaffService _channelStaffService;
    private readonly IChatAssignmentJournal _assignmentJournal;
    private readonly IChatRealtimeNotifier _realtimeNotifier;
    private readonly ILogger<ChatAgentPresenceService> _logger;

    /// <summary>
    /// Returned on both clearing paths of DatGioLamAsync, so clearing looks the same whether or not
    /// a presence row existed.
    /// </summary>
    private const string ThongDiepBoGioRieng = "Đã bỏ giờ làm việc riêng. Từ giờ nhận khách hay không " +
                                               "chỉ theo trạng thái đang đặt.";

    public ChatAgentPresenceService(
        IRepository<ChatAgentPresence> presenceRepository,
        IRepository<ChatAgentPresenceLog> presenceLogRepository,
        IRepository<ChatConversation> conversationRepository,
        IRepository<ChatConversationAssignment> assignmentRepository,
        IRepository<ChatChannelStaff> channelStaffRepository,
        IUserRepository<User> userRepository,
        IUserRoleResolver userRoleResolver,
        IChatAgentAvailabilityResolver availabilityResolver,
        IChatPresenceSettings settings,
        IChatStaffDirectory staffDirectory,
        IChatChannelStaffService channelStaffService,
        IChatAssignmentJournal assignmentJournal,
        IChatRealtimeNotifier realtimeNotifier,
        ILogger<ChatAgentPresenceService> logger)
    {
        _presenceRepository = presenceRepository;
        _presenceLogRepository = presenceLogRepository;
        _conversationRepository = conversationRepository;
        _assignmentRepository = assignmentRepository;
        _channelStaffRepository = channelStaffRepository;
        _userRepository = userRepository;
        _userRoleResolver = userRoleResolver;
        _availabilityResolver = availabilityResolver;
        _settings = settings;
        _staffDirectory = staffDirectory;
        _channelStaffService = channelStaffService;
        _assignmentJournal = assignmentJournal;
        _realtimeNotifier = realtimeNotifier;
        _logger = logger;
    }

    /// <summary>
    /// Combines the stored row, the resolver's effective status at the given time, own and
    /// suggested working hours, and the limits from settings. The limits come from the same
    /// settings calls that DatTrangThaiAsync enforces, so the item shows the limits a later save is
    /// checked against.
    /// </summary>
    public async Task<ChatAgentPresenceItem> GetPresenceItemAsync(int staffId, DateTimeOffset at)
    {
        var presence = await _availabilityResolver.GetPresenceAsync(staffId);
        var effective = await _availabilityResolver.GetEffectiveStatusAsync(staffId, at);
        var own = await _availabilityResolver.GetWorkingHoursAsync(staffId);
        var suggested = await _settings.GetWorkingHoursAsync();
        // Worked out once so the five own-hours fields share it. When the staff member has no own
        // hours it is null, so each of those fields is null and WorkingDays is empty.
        var own_item = own.HasOwnWorkingHours ? ToWorkingHoursItem(own.Hours) : null;

        return new ChatAgentPresenceItem
        {
            StaffId = staffId,
            StaffName = await _staffDirectory.GetNameAsync(staffId),
            EffectiveStatus = effective,
            EffectiveStatusStr = effective.GetDescription(),
            SelfStatus = presence?.SelfStatus ?? ChatAgentStatus.Active,
            SelfStatusStr = (presence?.SelfStatus ?? ChatAgentStatus.Active).GetDescription(),
            UntilTime = presence?.UntilTime,
            Note = presence?.Note ?? string.Empty,
            SuspendedUntil = presence?.SuspendedUntil,
            SuspendedNote = presence?.SuspendedNote ?? string.Empty,
            CanReceiveNewCustomer = ChatAgentAvailability.NhanKhachMoiDuoc(effective),
            WorkingHoursText = own.HasOwnWorkingHours ? MoTaGioLam(own.Hours) : string.Empty,
            HasOwnWorkingHours = own.HasOwnWorkingHours,
            WorkStart = own_item?.WorkStart,
            WorkEnd = own_item?.WorkEnd,
            BreakStart = own_item?.BreakStart,
            BreakEnd = own_item?.BreakEnd,
            WorkingDays = own_item?.WorkingDays ?? [],
            SuggestedWorkingHours = ToWorkingHoursItem(suggested),
            MaxSelfStatusMinutes = await _settings.GetMaxSelfStatusMinutesAsync(),
            MaxLeaveDays = await _settings.GetMaxLeaveDaysAsync(),
            DelegateOnLeaveDays = await _settings.GetDelegateOnLeaveDaysAsync()
        };
    }

    /// <summary>
    /// Unlike the setters, which return a failed BaseResult, this reader reports an out-of-scope
    /// staff member by returning null.
    /// </summary>
    public async Task<ChatAgentPresenceItem?> GetStaffPresenceItemAsync(int staffId, int actorUserId, DateTimeOffset at)
    {
        // Nhân viên ngoài phạm vi quản lý của quản lý ghi là chưa từng tồn tại (không nói thừa,
        // không nói dối: người đó đơn giản không nằm trong danh sách của quản lý này).
        if (!await TrongPhamViAsync(staffId, actorUserId))
        {
            return null;
        }

        return await GetPresenceItemAsync(staffId, at);
    }

    /// <summary>
    /// Self path: the staff id and the actor are both userId, the source is Self, and there is no
    /// scope check. A null model fails at once and is wrapped in Task.FromResult because the method
    /// is not async.
    /// </summary>
    public Task<BaseResult> SetMyStatusAsync(ChatPresenceModel model, int userId, string userName)
    {
        if (model == null) return Task.FromResult(Failed("Thiếu dữ liệu."));
        return DatTrangThaiAsync(model, userId, ChatPresenceSource.Self, userId, userName);
    }

    /// <summary>
    /// The scope check runs before the status is validated, so an out-of-scope staff member gets
    /// the not-found message whatever the input was. The Manager source later changes how a long
    /// Leave hands off conversations.
    /// </summary>
    public async Task<BaseResult> SetStaffStatusAsync(ChatPresenceModel model, int actorUserId, string actorUserName)
    {
        if (model == null || model.StaffId <= 0) return Failed("Thiếu nhân viên.");

        if (!await TrongPhamViAsync(model.StaffId, actorUserId))
            return Failed("Không tìm thấy nhân viên trong phạm vi quản lý của bạn.");

        return await DatTrangThaiAsync(model, model.StaffId, ChatPresenceSource.Manager, actorUserId, actorUserName);
    }

    /// <summary>
    /// A value in SuspendedUntil sets a suspension and null lifts it. Only setting needs a future
    /// time and a reason. No upper limit on the length applies here, unlike self statuses.
    /// </summary>
    public async Task<BaseResult> SuspendAsync(ChatPresenceSuspendModel model, int actorUserId, string actorUserName)
    {
        if (model == null || model.StaffId <= 0) return Failed("Thiếu nhân viên.");
        if (!await TrongPhamViAsync(model.StaffId, actorUserId))
            return Failed("Không tìm thấy nhân viên trong phạm vi quản lý của bạn.");

        var now = DateTimeHelper.CurrentTime();
        var dangDat = model.SuspendedUntil.HasValue;
        if (dangDat)
        {
            if (model.SuspendedUntil!.Value <= now)
                return Failed("Thời hạn tạm ngưng phải nằm trong tương lai.");

            // Tạm ngưng phải nêu lý do — không giải thích được thì không được đóng người khác lại.
            if (string.IsNullOrWhiteSpace(model.Note))
                return Failed("Phải ghi lý do tạm ngưng nhận khách.");
        }

        // The row is fetched only after every check passes, so a rejected request writes nothing.
        var presence = await NapHoacTaoAsync(model.StaffId, actorUserId, actorUserName, now);
        presence.SuspendedUntil = model.SuspendedUntil;
        // On lifting, the note is cleared and a fixed text is logged instead. The log source is
        // always Manager.
        presence.SuspendedNote = dangDat ? model.Note!.Trim() : string.Empty;
        Stamp(presence, actorUserId, actorUserName, now);
        await _presenceRepository.UpdateAsync(presence);
        await GhiNhatKyAsync(presence, ChatPresenceSource.Manager, actorUserId,
            dangDat ? presence.SuspendedNote : "Gỡ tạm ngưng nhận khách", now);

        return new BaseResult
        {
            Message = dangDat ? "Đã tạm ngưng chia khách cho nhân viên này."
                              : "Đã gỡ lệnh tạm ngưng, nhân viên nhận khách trở lại."
        };
    }

    /// <summary>
    /// Shared worker for self and manager status changes. Example: with a 60-minute limit, a
    /// non-Leave status requested at 10:00 until 11:30 lasts 90 minutes and fails. Until 10:45 it
    /// is saved.
    /// </summary>
    private async Task<BaseResult> DatTrangThaiAsync(
        ChatPresenceModel model, int staffId, ChatPresenceSource source, int actorUserId, string actorUserName)
    {
        // Enum.IsDefined rejects integers cast to the enum that match no member. TuKhaiDuoc then
        // limits the choice to statuses that can be set this way.
        if (!Enum.IsDefined(model.SelfStatus) || !ChatAgentAvailability.TuKhaiDuoc(model.SelfStatus))
        {
            return Failed("Trạng thái không hợp lệ. Chỉ chọn được Sẵn sàng, Bận, Ra ngoài hoặc Nghỉ.");
        }

        var now = DateTimeHelper.CurrentTime();

        var veSanSang = model.SelfStatus == ChatAgentStatus.Active;
        // Active never carries an expiry. Any UntilTime sent with Active is ignored and null is
        // stored.
        DateTimeOffset? hetHan = null;
        if (!veSanSang)
        {
            if (model.UntilTime == null || model.UntilTime.Value <= now)
                return Failed("Phải chọn thời hạn, và thời hạn phải nằm trong tương lai.");

            var denKhiNao = model.UntilTime!.Value;
            var doDai = denKhiNao - now;
            if (model.SelfStatus == ChatAgentStatus.Leave)
            {
                var soNgay = await _settings.GetMaxLeaveDaysAsync();
                // The comparison is strict, so a Leave of exactly the maximum days passes.
                // Example: with a 3-day maximum, a Leave until 3 days and 1 hour from now fails.
                if (doDai > TimeSpan.FromDays(soNgay))
                    return Failed($"Trạng thái Nghỉ dài tối đa {soNgay} ngày. Nghỉ dài hơn thì việc cần làm là " +
                                  "ngừng phụ trách kênh hoặc tạm ngưng nhận khách.");
            }
            else
            {
                var phut = await _settings.GetMaxSelfStatusMinutesAsync();
                if (doDai > TimeSpan.FromMinutes(phut))
                    return Failed($"Trạng thái {model.SelfStatus.GetDescription()} dài tối đa {phut} phút. " +
                                  "Cần lâu hơn thì chọn trạng thái Nghỉ.");
            }
            hetHan = denKhiNao;
        }

        var presence = await NapHoacTaoAsync(staffId, actorUserId, actorUserName, now);

        // The old status is captured before it is overwritten, so the Leave-to-Active case below
        // can still be detected.
        var truocDo = presence.SelfStatus;
        presence.SelfStatus = model.SelfStatus;
        presence.UntilTime = hetHan;
        // A null note becomes empty, and the trimmed note is stored and logged even for Active.
        presence.Note = (model.Note ?? string.Empty).Trim();
        Stamp(presence, actorUserId, actorUserName, now);
        await _presenceRepository.UpdateAsync(presence);
        await GhiNhatKyAsync(presence, source, actorUserId, presence.Note, now);

        var thongDiep = "Đã đặt trạng thái " + model.SelfStatus.GetDescription() + ".";

        // Handing off only happens for Leave and only when the setting is positive and the Leave
        // lasts at least that many days; this check uses >=. Example: with a setting of 2, a Leave
        // until 3 days ahead hands off conversations and one until 1 day ahead does not.
        if (model.SelfStatus == ChatAgentStatus.Leave && hetHan.HasValue)
        {
            var den = hetHan.Value;
            var soNgay = await _settings.GetDelegateOnLeaveDaysAsync();
            if (soNgay > 0 && den - now >= TimeSpan.FromDays(soNgay))
            {
                // A self-set Leave uses no channel restriction (null) and excludes nobody (0). A
                // manager-set Leave is limited to the channels from KenhQuanLyDuocAsync and
                // excludes the manager as recipient. toStaffId 0 asks for no specific recipient.
                var tuPhucVu = source == ChatPresenceSource.Self;
                var (daGiao, conLai) = await UyQuyenTamAsync(
                    staffId, toStaffId: 0, actorUserId, actorUserName,
                    string.IsNullOrWhiteSpace(presence.Note) ? "Uỷ quyền tạm khi nghỉ dài" : presence.Note,
                    now,
                    tuPhucVu ? null : await KenhQuanLyDuocAsync(actorUserId),
                    loaiTruNguoiNhan: tuPhucVu ? 0 : actorUserId);

                // Each count adds its sentence only when it is non-zero, so a clean hand-off adds
                // no warning.
                thongDiep += daGiao > 0 ? $" Đã uỷ quyền tạm {daGiao} hội thoại cho người khác trong kênh." : string.Empty;
                thongDiep += conLai > 0
                    ? $" Còn {conLai} hội thoại chưa uỷ quyền được vì kênh không còn ai đang sẵn sàng — " +
                      "chúng vẫn thuộc về bạn, hãy báo quản lý."
                    : string.Empty;
            }
        }

        // Only a switch from Leave to Active gets conversations back. Switching to Active from any
        // other status does not call TraLaiUyQuyenAsync.
        if (veSanSang && truocDo == ChatAgentStatus.Leave)
        {
            var nhanLai = await TraLaiUyQuyenAsync(staffId, actorUserId, actorUserName, now);
            thongDiep += nhanLai > 0 ? $" Đã nhận lại {nhanLai} hội thoại được giữ hộ trong lúc bạn nghỉ." : string.Empty;
        }

        return new BaseResult { Message = thongDiep };
    }

    /// <summary>
    /// Same split as the status setters: this self path has no scope check, and the staff path
    /// checks scope first.
    /// </summary>
    public Task<BaseResult> SetMyWorkingHoursAsync(ChatWorkingHoursModel model, int userId, string userName)
    {
        if (model == null) return Task.FromResult(Failed("Thiếu dữ liệu."));
        return DatGioLamAsync(model, userId, userId, userName);
    }

    public async Task<BaseResult> SetStaffWorkingHoursAsync(ChatWorkingHoursModel model, int actorUserId, string actorUserName)
    {
        if (model == null || model.StaffId <= 0) return Failed("Thiếu nhân viên.");
        if (!await TrongPhamViAsync(model.StaffId, actorUserId))
            return Failed("Không tìm thấy nhân viên trong phạm vi quản lý của bạn.");

        return await DatGioLamAsync(model, model.StaffId, actorUserId, actorUserName);
    }

    /// <summary>
    /// The length check runs before joining, so no more than seven day codes reach
    /// ValidateStaffInput. That call supplies the normalized values, the errors and IsClear.
    /// </summary>
    private async Task<BaseResult> DatGioLamAsync(
        ChatWorkingHoursModel model, int staffId, int actorUserId, string actorUserName)
    {
        if (model.WorkingDays is { Length: > MaxWorkingDayCodes })
            return Failed($"Ngày làm chỉ chọn được tối đa {MaxWorkingDayCodes} ngày trong tuần.");

        // Example: [1, 3, 5] becomes "1,3,5", and null or an empty array becomes null. Invariant
        // culture keeps the digits free of the current culture's formatting.
        var ngay = NoiMaNgay(model.WorkingDays);
        var kiemTra = ChatWorkingHours.ValidateStaffInput(
            model.WorkStart, model.WorkEnd, model.BreakStart, model.BreakEnd, ngay);
        if (!kiemTra.IsValid)
            return Failed(string.Join(" ", kiemTra.Errors));

        var now = DateTimeHelper.CurrentTime();
        var tuDat = staffId == actorUserId;

        // Bỏ giờ riêng mà chưa từng có giờ riêng thì khỏi tạo dòng chỉ để ghi "rỗng".
        ChatAgentPresence? presence;
        if (kiemTra.IsClear)
        {
            presence = await _presenceRepository.Query()
                .FirstOrDefaultAsync(p => p.StaffId == staffId);
            if (presence == null)
            {
                return new BaseResult { Message = ThongDiepBoGioRieng };
            }
        }
        else
        {
            presence = await NapHoacTaoAsync(staffId, actorUserId, actorUserName, now);
        }
        // The values come from the validation result, not from the model, so what is stored is the
        // validated form.
        presence.WorkStart = kiemTra.WorkStart;
        presence.WorkEnd = kiemTra.WorkEnd;
        presence.BreakStart = kiemTra.BreakStart;
        presence.BreakEnd = kiemTra.BreakEnd;
        presence.WorkingDays = kiemTra.WorkingDays;
        presence.WorkingHoursUpdatedAt = now;
        // An actor id of zero or less is stored as null instead of as a user reference.
        presence.WorkingHoursUpdatedBy = actorUserId > 0 ? actorUserId : null;
        Stamp(presence, actorUserId, actorUserName, now);
        await _presenceRepository.UpdateAsync(presence);

        if (kiemTra.IsClear)
        {
            return new BaseResult { Message = ThongDiepBoGioRieng };
        }

        // Own hours are rebuilt from the saved row, using the offset of the suggested hours from
        // settings, so the message describes what was actually stored. tuDat picks the self
        // wording or the manager wording.
        var own = ChatWorkingHours.ForStaff(presence, (await _settings.GetWorkingHoursAsync()).Offset);
        var mota = own.HasOwnWorkingHours ? MoTaGioLam(own.Hours) : string.Empty;

        return new BaseResult
        {
            Message = tuDat
                ? "Đã lưu giờ làm việc của bạn: " + mota + ". Ngoài khung giờ này bạn tự chuyển sang " +
                  "\"Ngoài giờ làm việc\" và không nhận khách mới."
                : "Đã lưu giờ làm việc cho nhân viên: " + mota + "."
        };
    }

    /// <summary>
    /// Nối các mã ngày bằng dấu phẩy; danh sách rỗng hoặc null cho null.
    /// </summary>
    private static string? NoiMaNgay(int[] maNgay) => maNgay is { Length: > 0 }
        ? string.Join(",", maNgay.Select(so => so.ToString(System.Globalization.CultureInfo.InvariantCulture)))
        : null;

    /// <summary>
    /// Checks run in a fixed order: a source staff member is present, source and recipient differ,
    /// the recipient is not the actor, both are in scope (the recipient only when given), and the
    /// source's effective status allows handing off. The hand-off is always limited to the actor's
    /// channels and excludes the actor.
    /// </summary>
    public async Task<BaseResult> DelegateAsync(ChatPresenceDelegateModel model, int actorUserId, string actorUserName)
    {
        if (model == null || model.FromStaffId <= 0) return Failed("Thiếu người đang phụ trách.");
        if (model.FromStaffId == model.ToStaffId) return Failed("Không uỷ quyền cho chính người đang giữ.");
        // ToStaffId 0 means no chosen recipient, so the self-selection and recipient-scope checks
        // apply only to a positive id.
        if (model.ToStaffId > 0 && model.ToStaffId == actorUserId)
            return Failed("Không tự chọn mình làm người nhận ở đường uỷ quyền tạm. Muốn nhận hội thoại về mình " +
                          "thì dùng nút Chuyển trên khung chat (quyền ChatConversation.Transfer), ở đó thao tác " +
                          "được ghi vết đúng bản chất.");

        if (!await TrongPhamViAsync(model.FromStaffId, actorUserId))
            return Failed("Không tìm thấy nhân viên trong phạm vi quản lý của bạn.");
        if (model.ToStaffId > 0 && !await TrongPhamViAsync(model.ToStaffId, actorUserId))
            return Failed("Không tìm thấy người nhận trong phạm vi quản lý của bạn.");

        var now = DateTimeHelper.CurrentTime();
        var trangThai = await _availabilityResolver.GetEffectiveStatusAsync(model.FromStaffId, now);
        if (!UyQuyenTamDuoc(trangThai))
        {
            return Failed("Chỉ uỷ quyền tạm được khi người đang phụ trách đang NGHỈ DÀI, bị TẠM NGƯNG nhận khách, " +
                          "hoặc đã nghỉ việc. Muốn chuyển hội thoại của người đang làm việc thì dùng nút Chuyển " +
                          "trên khung chat.");
        }

        var (daGiao, conLai) = await UyQuyenTamAsync(
            model.FromStaffId, model.ToStaffId, actorUserId, actorUserName,
            string.IsNullOrWhiteSpace(model.Note) ? "Uỷ quyền tạm" : model.Note.Trim(), now,
            await KenhQuanLyDuocAsync(actorUserId),
            loaiTruNguoiNhan: actorUserId);
        // Results map as follows: (0, 0) succeeds because nothing was open, no conversations
        // handed off with some left over is a failure, and a partial hand-off succeeds with both
        // counts.
        if (daGiao == 0 && conLai == 0)
        {
            return new BaseResult { Message = "Nhân viên này không giữ hội thoại nào đang mở." };
        }
        if (daGiao == 0)
        {
            return Failed(model.ToStaffId > 0
                ? "Người nhận không phụ trách kênh của những hội thoại này, hoặc đang không sẵn sàng."
                : "Không kênh nào của những hội thoại này còn người đang sẵn sàng để nhận.");
        }

        return new BaseResult
        {
            Message = conLai > 0
                ? $"Đã uỷ quyền tạm {daGiao} hội thoại; còn {conLai} hội thoại chưa giao được."
                : $"Đã uỷ quyền tạm {daGiao} hội thoại."
        };
    }

    /// <summary>
    /// Only Leave, Suspended and LeftTheJob allow a manual hand-off. The automatic path in
    /// DatTrangThaiAsync does not go through this check.
    /// </summary>
    private static bool UyQuyenTamDuoc(ChatAgentStatus trangThai) =>
        trangThai is ChatAgentStatus.Leave or ChatAgentStatus.Suspended or ChatAgentStatus.LeftTheJob;

    /// <summary>
    /// Moves every open (not Closed) conversation of fromStaffId to a recipient chosen per channel.
    /// A null channel set means any channel, and an empty one matches nothing and gives (0, 0). The
    /// two counts add up to the number of matched conversations. Example: three conversations in a
    /// channel with recipient 7 and two in a channel with none give (3, 2).
    /// </summary>
    private async Task<(int DaGiao, int ConLai)> UyQuyenTamAsync(
        int fromStaffId, int toStaffId, int actorUserId, string actorUserName,
        string note, DateTimeOffset now, IReadOnlyCollection<int>? gioiHanKenh,
        int loaiTruNguoiNhan)
    {
        var candidates = _conversationRepository.Query()
            .Where(c => c.AssignedStaffId == fromStaffId && c.Status != ChatConversationStatus.Closed);
        if (gioiHanKenh != null)
        {
            candidates = candidates.Where(c => gioiHanKenh.Contains(c.ChatChannelId));
        }
        // The list is fully loaded before the loop, so the reassignments made inside the loop do
        // not change the set being walked.
        var hoiThoais = await candidates.ToListAsync();
        if (hoiThoais.Count == 0) return (0, 0);

        var daGiao = 0;
        var conLai = 0;
        var nguoiNhanTheoKenh = new Dictionary<int, int>();
        // Going through conversations in Id order makes the assignment order repeatable between
        // runs.
        foreach (var hoiThoai in hoiThoais.OrderBy(c => c.Id))
        {
            // The recipient is looked up once per channel and cached, including results of zero or
            // less, so a channel with nobody to take its conversations is not queried again.
            if (!nguoiNhanTheoKenh.TryGetValue(hoiThoai.ChatChannelId, out var nguoiNhan))
            {
                nguoiNhan = await ChonNguoiNhanAsync(hoiThoai.ChatChannelId, fromStaffId, toStaffId,
                    loaiTruNguoiNhan, now);
                nguoiNhanTheoKenh[hoiThoai.ChatChannelId] = nguoiNhan;
            }
            if (nguoiNhan <= 0)
            {
                conLai++;
                continue;
            }

            // Each move records Delegated as both the assign reason and the release reason, with
            // the given note and actor.
            await DoiNguoiPhuTrachAsync(hoiThoai, fromStaffId, nguoiNhan, actorUserId, actorUserName, note, now,
                ChatAssignReason.Delegated, ChatReleaseReason.Delegated);
            daGiao++;
        }

        return (daGiao, conLai);
    }
}
