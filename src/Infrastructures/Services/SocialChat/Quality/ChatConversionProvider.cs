using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality;

///<inheritdoc />
public class ChatConversionProvider : IChatQualityCriterionProvider
{
  private readonly IRepository<ChatConversationAssignment> _assignmentRepository;
  private readonly IRepository<ChatConversation> _conversationRepository;
  private readonly IRepository<Order> _orderRepository;

  public ChatConversionProvider(IRepository<ChatConversationAssignment> assignmentRepository, IRepository<ChatConversation> conversationRepository, IRepository<Order> orderRepository)
  {
    _assignmentRepository = assignmentRepository;
    _conversationRepository = conversationRepository;
    _orderRepository = orderRepository;
  }

  public string ProviderCode => "chat.conversion";

  /// <summary>
  /// Số ngày sau lần nhận cuộc trò chuyện mà đơn hàng được phát sinh thì coi là do nhân viên tư vấn mà có
  /// </summary>
  public const int SoNgayTinhChuyenDoi = 14;

  public async Task<IReadOnlyDictionary<int, ChatQualityRawValue>> GetAsync(IReadOnlyCollection<int> staffIds, ChatQualityWindow window)
  {
    ArgumentNullException.ThrowIfNull(staffIds);
    ArgumentNullException.ThrowIfNull(window);

    if (staffIds.Count == 0)
      return new Dictionary<int, ChatQualityRawValue>();

    // Quyền sở hữu một cuộc trò chuyện được xác định theo ChatConversationAssignment.
    var luot = await _assignmentRepository.Query()
                                          .Where(a => staffIds.Contains(a.StaffId)
                                                      && a.AssignedAt >= window.From
                                                      && a.AssignedAt < window.To)
                                          .Select(a => new { a.StaffId, a.ConversationId, a.AssignedAt })
                                          .ToListAsync();

    // Without assignments or customers there is nothing to score, so every staff member gets
    // KhongCoMau rather than a zero percentage.
    if (luot.Count == 0)
    {
      return staffIds.ToDictionary(id => id, _ => ChatQualityRawValue.KhongCoMau);
    }

    // Chỉ khách (Customer) mới có đơn hàng.
    var maHoiThoai = luot.Select(x => x.ConversationId).Distinct().ToList();
    // Conversations without a CustomerId are excluded here, which later removes their assignments
    // from both numerator and denominator.
    var mapKhach = (await _conversationRepository.Query()
                                                 .Where(c => maHoiThoai.Contains(c.Id)
                                                             && c.CustomerId != null)
                                                 .Select(c => new { c.Id, c.CustomerId })
                                                 .ToListAsync())
                   .ToDictionary(x => x.Id, x => x.CustomerId!.Value);

    if (mapKhach.Count == 0)
    {
      return staffIds.ToDictionary(id => id, _ => ChatQualityRawValue.KhongCoMau);
    }

    // Nạp trước toàn bộ đơn của các khách trong danh sách. Khung 14 ngày được tính từ từng lần nhận cuộc trò chuyện,
    // nên khoảng lọc đơn kéo dài thêm 14 ngày sau ngày cuối cửa sổ để không bỏ sót đơn của lần nhận sát ngày cuối.
    var maKhach = mapKhach.Values.Distinct().ToList();
    var donTu = window.From;
    // The order range ends 14 days past the window end so an assignment made just before window.To
    // still sees its whole 14-day span; orders before window.From can never match any assignment.
    var donDen = window.To.AddDays(SoNgayTinhChuyenDoi);

    var donTheoKhach = (await _orderRepository.Query()
                                              .Where(o => maKhach.Contains(o.CustomerId)
                                                          && o.CreatedTime >= donTu
                                                          && o.CreatedTime < donDen)
                                              .Select(o => new { o.CustomerId, o.CreatedTime })
                                              .ToListAsync())
                       .GroupBy(o => o.CustomerId)
                       .ToDictionary(g => g.Key, g => g.Select(o => (DateTimeOffset?)o.CreatedTime).ToList());

    // Every requested staff id gets an entry, with KhongCoMau when it has no usable assignment, so
    // callers never miss a key.
    return staffIds.ToDictionary(staffId => staffId, staffId =>
    {
      // Each assignment is one sample, so a conversation reassigned to the same staff member twice
      // is counted twice; assignments whose conversation has no customer are dropped from the
      // sample.
      var luotCuaNhanVien = luot.Where(x => x.StaffId == staffId && mapKhach.ContainsKey(x.ConversationId)).ToList();
      if (luotCuaNhanVien.Count == 0)
      {
        return ChatQualityRawValue.KhongCoMau;
      }

      var soChuyenDoi = luotCuaNhanVien.Count(x =>
      {
        var maKhachMot = mapKhach[x.ConversationId];
        if (!donTheoKhach.TryGetValue(maKhachMot, out var ngayDon)) return false;
        var han = x.AssignedAt.AddDays(SoNgayTinhChuyenDoi);
        // An order counts only if created at or after the assignment and strictly before
        // assignment plus 14 days; a customer with several orders in that span still yields one
        // conversion for that assignment.
        return ngayDon.Any(m => m.HasValue && m.Value >= x.AssignedAt && m.Value < han);
      });

      return new ChatQualityRawValue
      {
        Value = ChatQualityRules.LamTron(soChuyenDoi * 100m / luotCuaNhanVien.Count),
        Sample = luotCuaNhanVien.Count
      };
    });
  }
}
