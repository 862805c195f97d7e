using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.Services.Notifications;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Quét hàng chờ kênh tự phân phối: mỗi hội thoại chờ được đưa qua <see cref="IChatDistributionEngine"/>;
/// hội thoại không giao được thì xét báo trưởng nhóm kênh.
///
/// Điểm đã báo (<see cref="ChatConversation.QueueAlertedAt"/>) được ghi xuống DB, nên khởi động lại
/// vẫn không báo trùng.
/// </summary>
public class ChatQueueSweepService : IChatQueueSweepService
{
    /// <summary>
    /// Trần số hội thoại một lượt quét được đụng tới.
    ///
    /// Mẻ lấy = min(trần, hàng chờ hiện có); phần còn lại sang lượt sau.
    /// </summary>
    public const int TranMoiLuot = 200;

    private readonly IRepository<ChatConversation> _conversationRepository;
    private readonly IRepository<ChatChannel> _channelRepository;
    private readonly IChatChannelStaffService _channelStaffService;
    private readonly IChatConversationWriter _conversationWriter;
    private readonly IChatDistributionEngine _engine;
    private readonly IChatDistributionSettings _settings;
    private readonly IChatChannelCoverageService _coverage;
    private readonly INotificationService _notificationService;
    private readonly ILogger<ChatQueueSweepService> _logger;

    public ChatQueueSweepService(
        IRepository<ChatConversation> conversationRepository,
        IRepository<ChatChannel> channelRepository,
        IChatChannelStaffService channelStaffService,
        IChatConversationWriter conversationWriter,
        IChatDistributionEngine engine,
        IChatDistributionSettings settings,
        IChatChannelCoverageService coverage,
        INotificationService notificationService,
        ILogger<ChatQueueSweepService> logger)
    {
        _coverage = coverage;
        _conversationRepository = conversationRepository;
        _channelRepository = channelRepository;
        _channelStaffService = channelStaffService;
        _conversationWriter = conversationWriter;
        _engine = engine;
        _settings = settings;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<ChatQueueSweepResult> SweepAsync(DateTimeOffset now)
    {
        var kenhTuPhanPhoi = await _channelRepository.Query()
            .Where(c => c.AssignmentMode == ChatAssignmentMode.AUTO_DISTRIBUTED)
            .Select(c => c.Id)
            .ToListAsync();

        if (kenhTuPhanPhoi.Count == 0)
        {
            return new ChatQueueSweepResult();
        }

        // The full count is taken before the batch is chosen; it decides whether the staffed-first
        // ordering is needed and is reported as QueuedCount even when only part is handled.
        var tongHangCho = await HangChoCua(kenhTuPhanPhoi).CountAsync();

        var hangCho = tongHangCho > TranMoiLuot
            ? await LayMeKhiVuotTranAsync(kenhTuPhanPhoi, now)
            : await TheoThuTuCho(HangChoCua(kenhTuPhanPhoi)).Take(TranMoiLuot).ToListAsync();

        if (tongHangCho > hangCho.Count)
        {
            _logger.LogInformation(
                "Quét hàng chờ: {Tong} hội thoại đang chờ, lượt này xử lý {Xu} — phần còn lại sang lượt sau",
                tongHangCho, hangCho.Count);
        }

        var daGiao = 0;
        var daBao = 0;
        var khongAiVaoCa = 0;

        // Nạp phủ sóng ĐÚNG MỘT LẦN cho cả mẻ thay vì mỗi hội thoại một lần.
        var phuSong = await NapPhuSongAsync(hangCho, now);

        foreach (var hoiThoai in hangCho)
        {
            try
            {
                // A failure on one chat is logged and the loop moves on, so one bad conversation
                // does not stop the rest of the batch.
                var ketQua = await _engine.TryDistributeAsync(hoiThoai, now, ChatDecisionSource.SWEEP);
                if (ketQua.Assigned)
                {
                    daGiao++;
                    continue;
                }

                var baoTruong = await BaoTruongNhomAsync(hoiThoai, now, phuSong);
                switch (baoTruong)
                {
                    case KetQuaBao.KhongAiVaoCa:
                        khongAiVaoCa++;
                        break;
                    case KetQuaBao.DaBao:
                        daBao++;
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Quét hàng chờ: lỗi khi xử lý hội thoại {ConversationId}",
                    hoiThoai.Id);
            }
        }

        return new ChatQueueSweepResult
        {
            QueuedCount = tongHangCho,
            AssignedCount = daGiao,
            AlertedCount = daBao,
            SkippedNoOneOnShiftCount = khongAiVaoCa
        };
    }

    /// <summary>
    /// Hội thoại đang chờ: chưa giao cho ai, chưa giải quyết, thuộc các kênh cho trước.
    /// </summary>
    private IQueryable<ChatConversation> HangChoCua(List<int> kenh) => _conversationRepository.Query()
        .Where(c => c.AssignedStaffId == null
                    && c.Status != ChatConversationStatus.Resolved
                    && kenh.Contains(c.ChatChannelId));

    /// <summary>
    /// Wait order falls back to LastMessageAt when there is no inbound time; rows with neither
    /// value are sorted by the database's null ordering.
    /// </summary>
    private static IQueryable<ChatConversation> TheoThuTuCho(IQueryable<ChatConversation> hangCho)
        => hangCho.OrderBy(c => c.LastInboundAt ?? c.LastMessageAt);

    /// <summary>
    /// Xếp mẻ <b>chỉ khi hàng chờ vượt trần</b>: hội thoại của KÊNH ĐANG CÓ NGƯỜI VÀO CA được
    /// xếp trước, phần còn trống của mẻ mới lấy từ các kênh khác; trong mỗi nhóm theo thứ tự chờ.
    /// </summary>
    private async Task<List<ChatConversation>> LayMeKhiVuotTranAsync(List<int> kenhTuPhanPhoi, DateTimeOffset now)
    {
        HashSet<int> kenhCoNguoiTruc;
        var kenhCoHangCho = await HangChoCua(kenhTuPhanPhoi)
            .Select(c => c.ChatChannelId)
            .Distinct()
            .ToListAsync();

        try
        {
            // Coverage is loaded for the single instant now, since only current shift state
            // matters for ordering.
            var pham = await _coverage.LoadAsync(kenhCoHangCho, now, now);

            kenhCoNguoiTruc = pham.Channels
                .Where(k => k.Value.IsCoveredAt(now))
                .Select(k => k.Key)
                .ToHashSet();
        }
        catch (Exception ex)
        {
            // Không nạp được phủ sóng thì xếp theo thứ tự chờ: đây chỉ là quyết ĐỊNH mẻ,
            // tính sai ở đây không gây giao sai.
            _logger.LogError(ex, "Quét hàng chờ: không nạp được phủ sóng để xếp mẻ vượt trần — lượt này xếp theo thứ tự chờ");
            kenhCoNguoiTruc = new HashSet<int>();
        }

        // With no staffed channel, or every queued channel staffed, the priority split would
        // change nothing, so the batch falls back to plain wait order.
        if (kenhCoNguoiTruc.Count == 0 || kenhCoHangCho.All(kenhCoNguoiTruc.Contains))
        {
            return await TheoThuTuCho(HangChoCua(kenhTuPhanPhoi)).Take(TranMoiLuot).ToListAsync();
        }

        // Staffed channels fill the batch first; only the room left over (200 minus what they
        // took) goes to unstaffed channels, e.g. 150 staffed chats leave 50 slots for the rest.
        var mamCo = await TheoThuTuCho(HangChoCua(kenhCoNguoiTruc.ToList())).Take(TranMoiLuot).ToListAsync();
        if (mamCo.Count < TranMoiLuot)
        {
            var kenhChuaTruc = kenhCoHangCho.Where(id => !kenhCoNguoiTruc.Contains(id)).ToList();
            // The earlier Take already caps the list at TranMoiLuot, so this remainder is never
            // negative.
            mamCo.AddRange(await TheoThuTuCho(HangChoCua(kenhChuaTruc)).Take(TranMoiLuot - mamCo.Count).ToListAsync());
        }

        _logger.LogInformation(
            "Quét hàng chờ vượt trần: {CoNguoiTruc}/{TongKenh} kênh đang có người vào ca được xếp trước trong mẻ",
            kenhCoNguoiTruc.Count, kenhCoHangCho.Count);

        return mamCo;
    }

    /// <summary>
    /// Nạp phủ sóng cho các hội thoại của mẻ còn có thể phải báo, từ lúc chờ sớm nhất trong số đó tới <c>now</c>.
    /// </summary>
    private async Task<ChatCoverageBatch?> NapPhuSongAsync(
        IReadOnlyCollection<ChatConversation> hangCho,
        DateTimeOffset now)
    {
        // Only chats not yet alerted and with a known wait start can still need an alert, so
        // coverage is loaded for just these and from the earliest wait start among them.
        var canXet = hangCho
            .Where(h => h.QueueAlertedAt == null && (h.LastInboundAt ?? h.LastMessageAt) != null)
            .ToList();

        if (canXet.Count == 0)
        {
            // An empty batch rather than null, so later lookups simply miss and report no alert,
            // instead of being treated as a failed load.
            return ChatCoverageBatch.Empty;
        }

        try
        {
            return await _coverage.LoadAsync(
                canXet.Select(h => h.ChatChannelId).Distinct().ToList(),
                canXet.Min(h => (h.LastInboundAt ?? h.LastMessageAt)!.Value),
                now);
        }
        catch (Exception ex)
        {
            // Không nạp được phủ sóng mẻ thì KHÔNG báo ai.
            _logger.LogError(ex, "Quét hàng chờ: không nạp được phủ sóng ca trực — lượt này không báo trưởng nhóm nào");
            // Null tells BaoTruongNhomAsync to skip alerting for the whole run; the chat stays
            // unmarked and is reconsidered next sweep.
            return null;
        }
    }

    private async Task<KetQuaBao> BaoTruongNhomAsync(
        ChatConversation hoiThoai,
        DateTimeOffset now,
        ChatCoverageBatch? phuSong)
    {
        if (hoiThoai.QueueAlertedAt != null)
        {
            return KetQuaBao.KhongBao;
        }

        var batDauCho = hoiThoai.LastInboundAt ?? hoiThoai.LastMessageAt;
        if (batDauCho == null)
        {
            return KetQuaBao.KhongBao;
        }

        if (phuSong == null || !phuSong.Channels.TryGetValue(hoiThoai.ChatChannelId, out var kenh))
        {
            return KetQuaBao.KhongBao;
        }

        // Outside staffed hours the chat is counted separately and left unmarked, so it can still
        // alert once someone comes on shift.
        if (!kenh.IsCoveredAt(now))
        {
            return KetQuaBao.KhongAiVaoCa;
        }

        // Thời gian chờ chỉ tính những phút kênh có người trực.
        var nguong = await _settings.GetQueueAlertMinutesAsync();
        // Only covered minutes count toward the threshold: a chat queued overnight with 10 staffed
        // minutes since counts as 10, not hours.
        var phutCho = kenh.CoveredMinutesBetween(batDauCho.Value, now);

        if (phutCho < nguong)
        {
            return KetQuaBao.KhongBao;
        }

        var truongNhom = await TruongNhomKenhAsync(hoiThoai.ChatChannelId);
        if (truongNhom.Count == 0)
        {
            // Kênh không có trưởng nhóm: đánh dấu ngay để khỏi xét lại mỗi lượt với cùng kết quả rỗng.
            await DanhDauDaBaoAsync(hoiThoai, now);
            return KetQuaBao.KhongBao;
        }

        await _notificationService.SendToUsersAsync(
            "CHAT_QUEUE_WAITING",
            truongNhom,
            new Dictionary<string, string>
            {
                ["Type"] = "CHAT_QUEUE_WAITING",
                ["CustomerName"] = hoiThoai.ExternalUserName ?? string.Empty,
                ["WaitMinutes"] = ((int)phutCho).ToString(),
                ["ConversationId"] = hoiThoai.Id.ToString()
            });

        // The mark is written after sending, so if sending throws the chat is not marked and will
        // be retried on the next sweep.
        await DanhDauDaBaoAsync(hoiThoai, now);
        return KetQuaBao.DaBao;
    }

    private async Task DanhDauDaBaoAsync(ChatConversation hoiThoai, DateTimeOffset now)
    {
        await _conversationWriter.MarkQueueAlertedAsync(hoiThoai.Id, now);
        // The in-memory entity is updated too so it matches the stored QueueAlertedAt for the rest
        // of this run.
        hoiThoai.QueueAlertedAt = now;
    }

    private Task<List<int>> TruongNhomKenhAsync(int chatChannelId)
        => _channelStaffService.GetChannelLeaderIdsAsync(chatChannelId);

    private enum KetQuaBao
    {
        KhongBao,
        /// <summary>Kênh lúc này không có ai vào ca.</summary>
        KhongAiVaoCa,
        DaBao
    }
}
