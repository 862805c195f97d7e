/*
 * Reads past Messenger messages from a Graph conversations response and turns them into
 * NormalizedMessage items for one page and one user. Parse walks each conversation's message list.
 * ParseMessage rejects incomplete entries and platform banners, and ResolveKind picks the content
 * type and attachment URL. The small JSON helpers return default or null instead of throwing when
 * a level is missing, so deeply nested reads can be chained. The output is sorted by timestamp
 * across all conversations.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;

/// <summary>
/// Đọc tin cũ từ Conversations API của Graph.
/// </summary>
public static class FacebookHistoryReader
{
    /// <summary>
    /// Graph field expression asking for up to 20 messages per conversation, with sender, time,
    /// sticker and attachment details. Anything not listed here is never present for the parser to
    /// read.
    /// </summary>
    public const string MessageFields = "messages.limit(20){id,message,from,created_time,sticker,attachments{mime_type,name,file_url,image_data,video_data}}";

    private static readonly string[] NoticePrefixes =
    [
        "Bạn đang phản hồi bình luận của người dùng",
        "Đã thêm nhãn tự động:",
        "Đã tự động tạo hoạt động về khách hàng tiềm năng",
        "Facebook tạo đoạn chat này vì"
    ];

    /// <summary>Banner Facebook chèn vào đoạn chat, không phải chữ khách.</summary>
    private const string PostReplyNotice = "đã trả lời về một bài viết. Xem bài viết(";

    /// <summary>Đọc tin của các hội thoại trả về, sắp xếp theo thời gian.</summary>
    public static IReadOnlyList<NormalizedMessage> Parse(JsonElement root, string pageId, string psid)
    {
        var result = new List<NormalizedMessage>();
        JsonElement conversations = GetObject(root, "data");
        if (conversations.ValueKind != JsonValueKind.Array)
            return result;

        foreach (JsonElement conversation in conversations.EnumerateArray())
        {
            JsonElement messages = GetObject(GetObject(conversation, "messages"), "data");
            if (messages.ValueKind != JsonValueKind.Array)
                continue;

            foreach (JsonElement message in messages.EnumerateArray())
            {
                NormalizedMessage? item = ParseMessage(message, pageId, psid);
                if (item != null)
                {
                    result.Add(item);
                }
            }
        }
        // Messages from several conversations are merged into one list, so sorting is needed.
        // OrderBy is stable, so messages with equal timestamps keep their response order.
        return result.OrderBy(m => m.Timestamp).ToList();
    }

    private static NormalizedMessage? ParseMessage(JsonElement message, string pageId, string psid)
    {
        string? id = ReadString(message, "id");
        string? fromId = ReadString(GetObject(message, "from"), "id");
        DateTimeOffset? createdAt = ParseTime(ReadString(message, "created_time"));
        // An entry without an id, a sender id or a parseable time is dropped rather than stored
        // with guessed values.
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(fromId) || createdAt is null)
            return null;

        string text = ReadString(message, "message") ?? string.Empty;
        // Notice detection looks only at the text, so banners are dropped even when they carry
        // attachments.
        if (IsPlatformNotice(text))
            return null;

        string? sticker = ReadString(message, "sticker");
        JsonElement attachment = FirstItem(GetObject(GetObject(message, "attachments"), "data"));
        (ChatContentType kind, string? payload) = ResolveKind(text, sticker, attachment);

        // Any sender other than the given user, including the page itself, counts as outgoing. The
        // raw text is kept as Content even for attachment or sticker messages.
        return new NormalizedMessage
        {
            Platform = SocialPlatform.Facebook,
            ExternalChannelId = pageId,
            ExternalUserId = psid,
            Direction = fromId == psid ? ChatMessageDirection.Incoming : ChatMessageDirection.Outgoing,
            ExternalMessageId = id,
            ContentType = kind,
            Content = text,
            AttachmentUrl = payload,
            Timestamp = createdAt.Value
        };
    }

    /// <summary>Nhìn nội dung để biết tin trả lời bình luận Page và dòng gợi ý tự động, để khỏi lưu vào hội thoại.</summary>
    public static bool IsPlatformNotice(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        string trimmed = text.TrimStart();
        // Prefixes are matched after leading whitespace is trimmed. The post-reply banner can
        // appear anywhere in the text, so it is matched with Contains. All comparisons are ordinal
        // and case-sensitive.
        return NoticePrefixes.Any((string prefix) => trimmed.StartsWith(prefix, StringComparison.Ordinal))
            || trimmed.Contains(PostReplyNotice, StringComparison.Ordinal);
    }

    private static (ChatContentType Kind, string? Payload) ResolveKind(string text, string? sticker, JsonElement attachment)
    {
        // The attachment takes precedence over plain text. For its URL, image data is preferred,
        // then video data, then file_url.
        if (attachment.ValueKind == JsonValueKind.Object)
        {
            string mime = ReadString(attachment, "mime_type") ?? string.Empty;
            string? url = ReadString(GetObject(attachment, "image_data"), "url")
                ?? ReadString(GetObject(attachment, "video_data"), "url")
                ?? ReadString(attachment, "file_url");
            if (!string.IsNullOrEmpty(sticker))
            {
                // A sticker that also has an attachment uses the attachment URL, falling back to
                // the sticker value when no URL is found.
                return (ChatContentType.Sticker, url ?? sticker);
            }
            if (mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                return (ChatContentType.Image, url);
            }
            if (mime.StartsWith("video/", StringComparison.OrdinalIgnoreCase))
            {
                return (ChatContentType.Video, url);
            }
            if (mime.StartsWith("audio/", StringComparison.OrdinalIgnoreCase))
            {
                return (ChatContentType.Audio, url);
            }
            // An unrecognised or missing MIME type is classed as a file, and its URL may be null.
            return (ChatContentType.File, url);
        }
        if (!string.IsNullOrEmpty(sticker))
        {
            return (ChatContentType.Sticker, sticker);
        }
        if (!string.IsNullOrEmpty(text))
        {
            return (ChatContentType.Text, null);
        }
        // A message with no attachment, no sticker and empty text is still returned, typed as
        // unknown.
        return (ChatContentType.Unknown, null);
    }

    /// <summary>Graph trả kiểu 2026-04-27T10:04:17+0000; phải thêm dấu hai chấm ở múi giờ trước khi đọc.</summary>
    public static DateTimeOffset? ParseTime(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        // The regex only rewrites a trailing four-digit offset. For example, "+0700" becomes
        // "+07:00" and "-0530" becomes "-05:30", while an offset that already has a colon is left
        // unchanged.
        string normalized = Regex.Replace(raw.Trim(), @"([+-]\d{2})(\d{2})$", "$1:$2");
        // Parsed times are converted to the server's local offset, so two times that are equal
        // compare equal whatever offset they arrived with.
        return DateTimeOffset.TryParse(normalized, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset parsed)
            ? parsed.ToLocalTime()
            : null;
    }

    private static JsonElement FirstItem(JsonElement array)
    {
        if (array.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in array.EnumerateArray())
            {
                return item;
            }
        }
        // An empty array or a non-array yields a default element with Undefined kind, which
        // ResolveKind treats as having no attachment.
        return default;
    }

    private static JsonElement GetObject(JsonElement parent, string name)
    {
        // The object check matters because TryGetProperty throws on non-object elements. With it,
        // a missing level just propagates a default element down the chain.
        return parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(name, out JsonElement value)
            ? value
            : default;
    }

    private static string? ReadString(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out JsonElement value))
        {
            return null;
        }

        // Numeric ids come back as their raw JSON text, so large numbers are not rounded.
        // Booleans, objects and arrays give null.
        string? text = value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.ToString(),
            _ => null
        };
        // An empty string is normalised to null, so callers only need to check for null or empty.
        return string.IsNullOrEmpty(text) ? null : text;
    }
}
