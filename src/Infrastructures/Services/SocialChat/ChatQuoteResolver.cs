/*
 * Resolves reply quotes for chat messages by matching each message's ReplyToExternalMessageId to
 * the stored message with that external id in the same conversation, then building a quote item
 * with a shortened preview. ResolveAsync wraps one message in a batch call to ResolveManyAsync,
 * which runs one query for all distinct ids and maps the results back by message Id. Messages that
 * are not replies get no entry in the batch result.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Giải quyết trích dẫn thông điệp tại chỗ: tra cứu tin được trích dẫn theo
/// (ConversationId, ExternalMessageId) và dựng bản xem trước ngắn.
/// </summary>
public class ChatQuoteResolver : IChatQuoteResolver
{
    private const int PreviewLength = 160;

    private readonly IRepository<ChatMessage> _messageRepository;

    public ChatQuoteResolver(IRepository<ChatMessage> messageRepository)
    {
        _messageRepository = messageRepository;
    }

    public async Task<ChatMessageQuoteItem?> ResolveAsync(ChatMessage message)
    {
        // A non-reply returns null, unlike a reply whose quoted message is missing, so callers can
        // tell the two apart.
        if (string.IsNullOrEmpty(message.ReplyToExternalMessageId)) return null;
        var result = await ResolveManyAsync(message.ConversationId, new[] { message });
        return result.TryGetValue(message.Id, out var quote) ? quote : NotFound();
    }

    public async Task<IReadOnlyDictionary<int, ChatMessageQuoteItem>> ResolveManyAsync(int conversationId, IReadOnlyCollection<ChatMessage> messages)
    {
        var needLookup = messages.Where(m => !string.IsNullOrEmpty(m.ReplyToExternalMessageId)).ToArray();
        // Returning early skips the database query when no message is a reply.
        if (needLookup.Length == 0) return new Dictionary<int, ChatMessageQuoteItem>();

        // Distinct keeps the id list short when several messages quote the same one.
        var externalIds = needLookup.Select(m => m.ReplyToExternalMessageId!).Distinct().ToArray();
        // Only the given conversation is searched, so a matching external id in another
        // conversation is ignored.
        var quoted = await _messageRepository.Query()
            .Where(m => m.ConversationId == conversationId
                && m.ExternalMessageId != null
                && externalIds.Contains(m.ExternalMessageId))
            .Select(m => new
            {
                m.Id,
                m.ExternalMessageId,
                m.Direction,
                m.ContentType,
                m.Content,
                m.SenderName
            })
            .ToListAsync();

        // Có thể trùng ExternalMessageId: lấy bản ghi có Id nhỏ nhất cho mỗi ExternalMessageId.
        var byExternalId = quoted
            .GroupBy(m => m.ExternalMessageId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.OrderBy(m => m.Id).First(), StringComparer.Ordinal);

        var result = new Dictionary<int, ChatMessageQuoteItem>();
        foreach (var message in needLookup)
        {
            // A reply whose target is not stored still gets an entry, with a null MessageId.
            if (!byExternalId.TryGetValue(message.ReplyToExternalMessageId!, out var found))
            {
                result[message.Id] = NotFound();
                continue;
            }

            result[message.Id] = new ChatMessageQuoteItem
            {
                MessageId = found.Id,
                Direction = found.Direction,
                ContentType = found.ContentType,
                SenderName = found.SenderName,
                Preview = Shorten(ChatDtoMapper.BuildPreview(found.Content, found.ContentType))
            };
        }

        return result;
    }

    private static ChatMessageQuoteItem NotFound() => new() { MessageId = null };

    /// <summary>
    /// Text longer than PreviewLength is cut and given an ellipsis, so a 200-character preview
    /// becomes 160 characters plus "…".
    /// </summary>
    private static string Shorten(string text)
        => text.Length > PreviewLength ? text[..PreviewLength] + "…" : text;
}
