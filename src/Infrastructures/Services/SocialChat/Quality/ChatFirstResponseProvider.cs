using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;

using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality;

public class ChatFirstResponseProvider : IChatQualityCriterionProvider
{
    /// <summary>
    /// The cap in minutes for a single wait, 24 × 60 = 1440.
    /// </summary>
    public const decimal TranPhut = 24 * 60m;

    private readonly IRepository<ChatMessage> _messageRepository;

    public ChatFirstResponseProvider(IRepository<ChatMessage> messageRepository)
    {
        _messageRepository = messageRepository;
    }

    public string ProviderCode => "chat.first-response";

    public async Task<IReadOnlyDictionary<int, ChatQualityRawValue>> GetAsync(
        IReadOnlyCollection<int> staffIds, ChatQualityWindow window)
    {
        ArgumentNullException.ThrowIfNull(staffIds);
        ArgumentNullException.ThrowIfNull(window);

        if (staffIds.Count == 0)
            return new Dictionary<int, ChatQualityRawValue>();

        // Bước 1: id hội thoại có tin RA trong kỳ do một nhân viên đánh giá gửi.
        var maHoiThoai = await _messageRepository.Query()
            .Where(m => m.SentAt >= window.From && m.SentAt < window.To
                && m.Direction == ChatMessageDirection.Ra
                && m.SenderStaffId != null
                && staffIds.Contains(m.SenderStaffId!.Value))
            .Select(m => m.ConversationId)
            .Distinct()
            .ToListAsync();

        // If no requested staff member replied in the window, every id is still returned, marked
        // with no sample.
        if (maHoiThoai.Count == 0)
            return staffIds.ToDictionary(id => id, _ => ChatQualityRawValue.KhongCoMau);

        // Bước 2: các tin nhắn trong kỳ của những hội thoại đó.
        var tin = await _messageRepository.Query()
            .Where(m => m.SentAt >= window.From && m.SentAt < window.To
                && maHoiThoai.Contains(m.ConversationId))
            .OrderBy(m => m.ConversationId)
            .ThenBy(m => m.SentAt)
            .ThenBy(m => m.Id)
            .Select(m => new TinNhanToiThieu
            {
                ConversationId = m.ConversationId,
                Direction = m.Direction,
                SentAt = m.SentAt,
                SenderStaffId = m.SenderStaffId
            })
            .ToListAsync();

        // Mỗi lần có tin vào, đồng hồ bắt đầu; tin nhân viên tiếp theo
        // (trong hoặc ngoài giờ hành chính) dừng đồng hồ đó lại và ghi
        // nhận khoảng cách. Một cặp tin giữa hai lần nhân viên trả lời liên
        // tiếp chỉ tính một lần: lần thứ hai không có tin vào nào ngay
        // trước nó (BottomUp.md §6.1, Quality.md §4.1).
        var khoangCach = new Dictionary<int, List<decimal>>();
        var dienChamDiem = staffIds.ToHashSet();

        // Messages arrive ordered by SentAt and then Id within each conversation, and the timing
        // pass depends on that order.
        foreach (var hoiThoai in tin.GroupBy(m => m.ConversationId))
            GomKhoangCachMotHoiThoai(hoiThoai.ToList(), window, dienChamDiem, khoangCach);

        var ketQua = new Dictionary<int, ChatQualityRawValue>();
        foreach (var staffId in staffIds)
        {
            if (!khoangCach.TryGetValue(staffId, out var cacKhoangCach) || cacKhoangCach.Count == 0)
            {
                ketQua[staffId] = ChatQualityRawValue.KhongCoMau;
                continue;
            }

            // The sample count is the number of capped waits behind the median, before rounding.
            var trungVi = ChatQualityRules.TrungVi(cacKhoangCach);
            ketQua[staffId] = trungVi.HasValue
                ? new ChatQualityRawValue { Value = ChatQualityRules.LamTron(trungVi.Value), Sample = cacKhoangCach.Count }
                : ChatQualityRawValue.KhongCoMau;
        }

        return ketQua;
    }

    private static void GomKhoangCachMotHoiThoai(
        IReadOnlyList<TinNhanToiThieu> tin,
        ChatQualityWindow window,
        IReadOnlySet<int> dienChamDiem,
        Dictionary<int, List<decimal>> khoangCach)
    {
        // BottomUp.md §6.1: chỉ những lần khách chờ tính đồng hồ — khách
        // gửi liên tiếp nhiều tin lấy tin ĐẦU làm mốc.
        DateTimeOffset? khachChoTu = null;

        foreach (var m in tin)
        {
            if (m.Direction == ChatMessageDirection.Vao)
            {
                // Only the first of several consecutive incoming messages sets the start, so a
                // customer sending three lines in a row is timed from the first one.
                khachChoTu ??= m.SentAt;
                continue;
            }

            // Nhân viên trả lời dừng đồng hồ. Tin RA rơi ngoài giờ hành
            // chính VẪN dừng đồng hồ; chỉ mốc khách bắt đầu chờ mới lọc
            // giờ hành chính.
            var moc = khachChoTu;
            // The clock is cleared on every outgoing message, even when it is skipped below. A
            // second consecutive staff reply therefore finds no pending wait and records nothing.
            khachChoTu = null;
            // The working-hours check applies to when the customer started waiting, never to the
            // reply time. A wait that began at closing time and was answered the next morning
            // still counts.
            if (moc is null || !window.WorkingHours.IsWorkingTime(moc.Value))
                continue;

            // A reply from a staff member outside the requested set still stops the clock, but the
            // gap is credited to no one.
            if (m.SenderStaffId is not { } staffId || !dienChamDiem.Contains(staffId))
                continue;

            var phut = (decimal)(m.SentAt - moc.Value).TotalMinutes;
            if (!khoangCach.TryGetValue(staffId, out var gom))
                khoangCach[staffId] = gom = [];
            // Each wait is capped at TranPhut (1440 minutes), so a customer who waited two days
            // counts as 1440, not 2880. This keeps overnight or weekend gaps from dominating the
            // median.
            gom.Add(Math.Min(phut, TranPhut)); // 24 h
        }
    }

    private sealed class TinNhanToiThieu
    {
        public int ConversationId { get; init; }

        public ChatMessageDirection Direction { get; init; }

        public DateTimeOffset SentAt { get; init; }

        public int? SenderStaffId { get; init; }
    }
}
