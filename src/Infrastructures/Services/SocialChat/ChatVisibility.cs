using Lada.Framework.Data.Domains.SocialChat;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Phạm vi nhìn thấy HỘI THOẠI cho phiên gọi hiện tại.
/// Không có kênh bảo vệ nào = không lọc.
/// </summary>
public sealed class ChatVisibility
{
	/// <summary>
	/// Mặc định <see cref="ChatVisibilityLevel.Self"/>. Code cần quyền đầy đủ phải gọi
	/// <see cref="Everything"/> hoặc truyền mức cần thiết.
	/// </summary>
	public ChatVisibilityLevel Level { get; init; } = ChatVisibilityLevel.Self;

	/// <summary>Id người dùng hiện tại.</summary>
	public int UserId { get; init; }

	public IReadOnlyCollection<int> GuardedChannelIds { get; init; } = Array.Empty<int>();

	public IReadOnlyCollection<int> VisibleChannelIds { get; init; } = Array.Empty<int>();

	public IReadOnlyCollection<int> VisibleStaffIds { get; init; } = Array.Empty<int>();

	public IReadOnlyCollection<int> ReadableConversationIds { get; init; } = Array.Empty<int>();

	/// <summary>Bypass toàn cục — quản trị.</summary>
	public static ChatVisibility Everything(int userId = 0) => new() { Level = ChatVisibilityLevel.All, UserId = userId };

	/// <summary>Biểu thức lọc hội thoại theo phạm vi. EF dịch được (kể cả <c>Contains</c> trên collection).</summary>
	public System.Linq.Expressions.Expression<Func<ChatConversation, bool>> BuildConversationFilter()
	{
		// Admin full quyền: không lọc
		if (Level == ChatVisibilityLevel.All)
		{
			// Level All skips every other collection, so the ids set on this instance have no
			// effect.
			return _ => true;
		}

		// Chỉ kênh thuộc nhóm bảo vệ (GuardedChannelIds) mới áp dụng lọc.
		var kenhBaoVe = GuardedChannelIds.ToArray();
		// With no guarded channels nothing is filtered, even at Level Self.
		if (kenhBaoVe.Length == 0)
		{
			return _ => true;
		}

		// Kênh được vận hành (VisibleChannelIds)
		var kenhSoHuu = VisibleChannelIds.ToArray();

		// Nhân viên được giao hội thoại (AssignedStaffId) nằm trong phạm vi
		var staffIds = VisibleStaffIds.ToArray();

		// Hội thoại được phép đọc (kể cả quá khứ). `AssignedStaffId.HasValue` được EF dịch thành IS NOT NULL.
		var pastConversations = ReadableConversationIds.ToArray();
		// The empty case leaves out the Id clause, so the translated query carries no extra
		// Contains term.
		if (pastConversations.Length == 0)
		{
			return c =>
				!kenhBaoVe.Contains(c.ChatChannelId)
				|| kenhSoHuu.Contains(c.ChatChannelId)
				|| (c.AssignedStaffId.HasValue && staffIds.Contains(c.AssignedStaffId.Value));
		}

		// Conversations outside guarded channels always pass; guarded ones need an own channel, an
		// assigned staff in scope, or an explicit readable id.
		return c =>
			!kenhBaoVe.Contains(c.ChatChannelId)
			|| kenhSoHuu.Contains(c.ChatChannelId)
			|| (c.AssignedStaffId.HasValue && staffIds.Contains(c.AssignedStaffId.Value))
			|| pastConversations.Contains(c.Id);
	}

	/// <summary>Thu hẹp riêng cho WRITE: bỏ nguồn <b>quá khứ</b>.</summary>
	public System.Linq.Expressions.Expression<Func<ChatConversation, bool>> BuildWritableConversationFilter()
	{
		if (Level == ChatVisibilityLevel.All)
		{
			return _ => true;
		}

		var kenhBaoVe = GuardedChannelIds.ToArray();
		if (kenhBaoVe.Length == 0)
		{
			return _ => true;
		}

		var kenhSoHuu = VisibleChannelIds.ToArray();
		var staffIds = VisibleStaffIds.ToArray();

		// Same rule as the read filter but without ReadableConversationIds, so past-only access
		// allows reading but not writing.
		return c =>
			!kenhBaoVe.Contains(c.ChatChannelId)
			|| kenhSoHuu.Contains(c.ChatChannelId)
			|| (c.AssignedStaffId.HasValue && staffIds.Contains(c.AssignedStaffId.Value));
	}

	/// <summary>
	/// The compiled delegates are cached on first use; since the properties are init-only, the
	/// cached rule matches the instance for its lifetime.
	/// </summary>
	private Func<ChatConversation, bool>? _compiled;
	private Func<ChatConversation, bool>? _compiledWritable;

	/// <summary>
	/// Áp cùng luật <see cref="BuildConversationFilter"/> lên MỘT hội thoại trong bộ nhớ.
	/// </summary>
	public bool Allows(ChatConversation conversation)
	{
		_compiled ??= BuildConversationFilter().Compile();
		return _compiled(conversation);
	}

	/// <summary>Biến thể áp luật <see cref="BuildWritableConversationFilter"/>, không gồm nguồn quá khứ.</summary>
	public bool AllowsWrite(ChatConversation conversation)
	{
		_compiledWritable ??= BuildWritableConversationFilter().Compile();
		return _compiledWritable(conversation);
	}
}
