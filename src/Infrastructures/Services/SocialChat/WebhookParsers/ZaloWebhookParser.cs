/*
 * Turns one raw Zalo OA webhook body into a WebhookParseResult and checks its signature. Parse
 * reads the JSON once and stops early with Unsupported or Ignore for bad or skipped events. It
 * sends receipts to ParseReceipt and reactions to ParseReaction, and builds a single
 * NormalizedMessage from the *_send_* events, with direction and ids set by who sent it. All field
 * reads go through GetObject and GetString, which return a default element or an empty string
 * instead of throwing, so missing fields become empty values that are checked only where they
 * matter. VerifySignature parses the body on its own to read app_id and timestamp, so it does not
 * depend on Parse having run.
 */
using Lada.Framework.Data.Enums;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;

/// <summary>
/// Parses Zalo OA webhooks (one event per request, named by <c>event_name</c>) into normalized
/// records. User and anonymous messages come in, the OA's own sends come back as outgoing echoes,
/// receipts become watermark/status updates and reactions become reaction updates.
/// </summary>
public class ZaloWebhookParser : IWebhookParser
{
    /// <summary>
    /// Name of the request header holding the signature; VerifySignature reads it through
    /// ctx.Header.
    /// </summary>
    public const string SignatureHeader = "X-ZEvent-Signature";

    /// <summary>
    /// Matched case-insensitively, so a header starting with "MAC=" is accepted too.
    /// </summary>
    private const string SignaturePrefix = "mac=";

    /// <summary>Events that carry nothing for the chat box and are skipped on purpose.</summary>
    private static readonly HashSet<string> ByDesignEvents = new(StringComparer.Ordinal)
    {
        "follow", "unfollow", "add_user_to_tag", "user_submit_info", "user_click_chatnow",
        "shop_has_order", "user_asking_product", "oa_send_consent", "user_reply_consent",
    };

    public SocialPlatform Platform => SocialPlatform.Zalo;

    /// <summary>
    /// Unsupported marks a body that cannot be handled, while Ignore marks a known event that is
    /// dropped on purpose. Otherwise exactly one kind of output is filled: Messages, the
    /// delivery/watermark lists, or ReactionUpdates.
    /// </summary>
    public WebhookParseResult Parse(string rawBody)
    {
        if (string.IsNullOrWhiteSpace(rawBody))
        {
            return WebhookParseResult.Unsupported("Thân request rỗng");
        }
        JsonElement root;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(rawBody);
            // Clone detaches the root from the document, which is disposed when the using block
            // ends; without it, later reads of root would touch a disposed document.
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            return WebhookParseResult.Unsupported("Thân request không phải JSON hợp lệ");
        }
        if (root.ValueKind != JsonValueKind.Object)
        {
            return WebhookParseResult.Unsupported("Thân request không phải đối tượng JSON");
        }

        // A numeric event_name would come back as its text and any other kind as empty, which is
        // rejected just below.
        string eventName = GetString(root, "event_name");
        if (string.IsNullOrEmpty(eventName))
        {
            return WebhookParseResult.Unsupported("Payload không có event_name");
        }
        if (ByDesignEvents.Contains(eventName))
        {
            return WebhookParseResult.Ignore($"Sự kiện {eventName} không thuộc hộp chat", eventName);
        }

        // Read before branching because receipts, reactions and sends all need them; a missing
        // sender or recipient object gives an empty id rather than an error.
        string senderId = GetString(GetObject(root, "sender"), "id");
        string recipientId = GetString(GetObject(root, "recipient"), "id");
        JsonElement message = GetObject(root, "message");
        // Uses the current time when the timestamp is missing, not numeric or not positive.
        DateTimeOffset timestamp = ReadTimestamp(root);

        if (eventName is "user_received_message" or "user_seen_message")
        {
            return ParseReceipt(eventName, root, senderId, recipientId, message, timestamp);
        }
        if (eventName is "user_reacted_message" or "oa_reacted_message")
        {
            return ParseReaction(eventName, senderId, recipientId, message);
        }

        // user_send_* and anonymous_send_* come from the customer to the OA; oa_send_* are the
        // OA's own sends (from this system or the OA console), so the ids are swapped.
        bool fromUser = eventName.StartsWith("user_send_", StringComparison.Ordinal);
        bool fromAnonymous = eventName.StartsWith("anonymous_send_", StringComparison.Ordinal);
        bool fromOa = eventName.StartsWith("oa_send_", StringComparison.Ordinal);
        if (!fromUser && !fromAnonymous && !fromOa)
        {
            return WebhookParseResult.Unsupported("Sự kiện chưa hỗ trợ: " + eventName, eventName);
        }
        if (message.ValueKind != JsonValueKind.Object)
        {
            return WebhookParseResult.Unsupported($"Sự kiện {eventName} thiếu message", eventName);
        }

        // For oa_send_* the OA is the sender, so sender.id A and recipient.id U give oaId A and
        // userId U. For user_send_* and anonymous_send_* the same fields are read the other way
        // round. Only the user id is required below.
        string oaId = fromOa ? senderId : recipientId;
        string userId = fromOa ? recipientId : senderId;
        if (string.IsNullOrEmpty(userId))
        {
            return WebhookParseResult.Unsupported($"Sự kiện {eventName} thiếu định danh người dùng", eventName);
        }

        // The text after "_send_" is the message kind: "user_send_image" gives "image" and
        // "oa_send_text" gives "text". The prefix checks above guarantee "_send_" is present, so
        // IndexOf never returns -1 here.
        string kind = eventName.Substring(eventName.IndexOf("_send_", StringComparison.Ordinal) + "_send_".Length);
        // Only the first attachment is used; with none, a default element comes back and every
        // read from it is empty.
        JsonElement attachment = FirstAttachment(message);
        // message.conversation_id wins over the top-level field; if both are missing the stored
        // conversation id is null.
        string conversationId = GetString(message, "conversation_id");
        if (string.IsNullOrEmpty(conversationId))
        {
            conversationId = GetString(root, "conversation_id");
        }

        // ContentType, Content and AttachmentUrl all come from the same first attachment.
        // ExternalAdminId is read from sender.admin_id only for OA sends and is null otherwise.
        var normalized = new NormalizedMessage
        {
            Platform = SocialPlatform.Zalo,
            ExternalChannelId = oaId,
            ExternalUserId = userId,
            Direction = fromOa ? ChatMessageDirection.Outgoing : ChatMessageDirection.Incoming,
            ContentType = ResolveContentType(kind, attachment),
            Content = ResolveContent(message, attachment),
            AttachmentUrl = ResolveAttachmentUrl(attachment),
            ExternalMessageId = GetString(message, "msg_id"),
            ReplyToExternalMessageId = NullIfEmpty(GetString(message, "quote_msg_id")),
            ExternalConversationId = NullIfEmpty(conversationId),
            IsAnonymous = fromAnonymous,
            ExternalAdminId = fromOa ? NullIfEmpty(GetString(GetObject(root, "sender"), "admin_id")) : null,
            Timestamp = timestamp
        };

        return new WebhookParseResult { Messages = new[] { normalized } };
    }

    /// <summary>
    /// Zalo signs with <c>mac = sha256(app_id + body + timestamp + secret)</c> in the
    /// X-ZEvent-Signature header; app_id and timestamp are read from the body itself.
    /// </summary>
    public bool VerifySignature(WebhookRequestContext ctx, string secret)
    {
        // Missing secret, context or body returns false instead of throwing.
        if (string.IsNullOrEmpty(secret) || ctx == null || string.IsNullOrEmpty(ctx.RawBody))
        {
            return false;
        }
        string header = ctx.Header(SignatureHeader).Trim();
        if (!header.StartsWith(SignaturePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Whitespace after the prefix is trimmed and the hex is lower-cased, so upper-case hex
        // still matches the lower-case expected value.
        string providedHex = header.Substring(SignaturePrefix.Length).Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(providedHex))
        {
            return false;
        }

        string appId;
        string timestamp;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(ctx.RawBody);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            // Both are read through GetString, so a numeric timestamp takes part in the hash as
            // its raw JSON text; a missing field adds an empty string.
            appId = GetString(doc.RootElement, "app_id");
            timestamp = GetString(doc.RootElement, "timestamp");
        }
        catch (JsonException)
        {
            return false;
        }

        // The body is hashed exactly as received in ctx.RawBody, not re-serialized, so any change
        // to whitespace or key order changes the hash.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(appId + ctx.RawBody + timestamp + secret));
        string expectedHex = Convert.ToHexString(hash).ToLowerInvariant();
        // FixedTimeEquals returns false when the lengths differ, so a truncated signature fails.
        // For equal lengths, its running time does not depend on where the bytes differ.
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expectedHex), Encoding.ASCII.GetBytes(providedHex));
    }

    /// <summary>
    /// Receipts name the messages by id and may carry a watermark; like every user_* event the
    /// user who received or saw the messages is the sender and the OA the recipient.
    /// </summary>
    private static WebhookParseResult ParseReceipt(string eventName, JsonElement root, string senderId, string recipientId,
        JsonElement message, DateTimeOffset timestamp)
    {
        // Only user_seen_message maps to Seen; the other receipt event maps to Delivered.
        ChatDeliveryStatus status = eventName == "user_seen_message" ? ChatDeliveryStatus.Seen : ChatDeliveryStatus.Delivered;
        string oaId = recipientId;
        string userId = senderId;

        var deliveries = new List<DeliveryStatusUpdate>();
        if (message.ValueKind == JsonValueKind.Object
            && message.TryGetProperty("msg_ids", out var ids) && ids.ValueKind == JsonValueKind.Array)
        {
            // Ids may be JSON strings or numbers; other kinds and empty strings are skipped.
            // Repeated ids are not merged, so each one yields its own update.
            foreach (var id in ids.EnumerateArray())
            {
                string mid = id.ValueKind switch
                {
                    JsonValueKind.String => id.GetString() ?? string.Empty,
                    JsonValueKind.Number => id.ToString(),
                    _ => string.Empty
                };
                if (!string.IsNullOrEmpty(mid))
                {
                    deliveries.Add(new DeliveryStatusUpdate { ExternalChannelId = oaId, ExternalMessageId = mid, Status = status });
                }
            }
        }

        var watermarks = new List<DeliveryWatermarkUpdate>();
        string rawWatermark = GetString(message, "watermark");
        // A positive numeric watermark in epoch milliseconds is converted to local time and used.
        // Without one, the event timestamp is used only when no msg_ids were usable. So a receipt
        // that has ids but no watermark yields delivery updates only.
        DateTimeOffset? watermark = long.TryParse(rawWatermark, out var ms) && ms > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime()
            : deliveries.Count == 0 ? timestamp : null;
        // A watermark update needs the user id; if the sender id is empty, the watermark is
        // dropped even when one was found.
        if (watermark.HasValue && !string.IsNullOrEmpty(userId))
        {
            watermarks.Add(new DeliveryWatermarkUpdate
            {
                ExternalChannelId = oaId,
                ExternalUserId = userId,
                Watermark = watermark.Value,
                Status = status
            });
        }

        // For example, a receipt with an empty msg_ids array, no watermark and no sender id ends
        // up here with nothing to report.
        if (deliveries.Count == 0 && watermarks.Count == 0)
        {
            return WebhookParseResult.Unsupported($"Sự kiện {eventName} không có msg_ids lẫn watermark", eventName);
        }
        return new WebhookParseResult { DeliveryUpdates = deliveries, WatermarkUpdates = watermarks };
    }

    private static WebhookParseResult ParseReaction(string eventName, string senderId, string recipientId, JsonElement message)
    {
        // Only oa_reacted_message is the OA reacting; then sender and recipient swap roles, as
        // they do for oa_send_*.
        bool byOa = eventName == "oa_reacted_message";
        string userId = byOa ? recipientId : senderId;
        string oaId = byOa ? senderId : recipientId;
        if (string.IsNullOrEmpty(userId))
        {
            return WebhookParseResult.Unsupported($"Sự kiện {eventName} thiếu định danh người dùng", eventName);
        }
        string messageId = GetString(message, "msg_id");
        if (string.IsNullOrEmpty(messageId))
        {
            return WebhookParseResult.Unsupported($"Sự kiện {eventName} thiếu message.msg_id", eventName);
        }

        // A react_icon equal to ZaloReactionCatalog.RemoveIcon marks an undo with a null emoji.
        // Any other icon must map through ToEmoji, or the event is Unsupported.
        string icon = GetString(message, "react_icon");
        bool isRemoved = icon == ZaloReactionCatalog.RemoveIcon;
        string? emoji = isRemoved ? null : ZaloReactionCatalog.ToEmoji(icon);
        if (!isRemoved && emoji == null)
        {
            return WebhookParseResult.Unsupported($"Biểu tượng cảm xúc Zalo chưa hỗ trợ: {icon}", eventName);
        }

        return new WebhookParseResult
        {
            ReactionUpdates = new[]
            {
                new MessageReactionUpdate
                {
                    ExternalChannelId = oaId,
                    ExternalUserId = userId,
                    ExternalMessageId = messageId,
                    Emoji = emoji,
                    IsRemoved = isRemoved,
                    ByChannelOwner = byOa
                }
            }
        };
    }

    /// <summary>
    /// The attachment's own type wins over the kind taken from the event name; kind is used only
    /// when there is no attachment type. For example, user_send_text with no attachments gives
    /// Text. Note that audio maps to Voice, business_card to Card, and both list and template to
    /// Template. Any unlisted value gives Unknown.
    /// </summary>
    private static ChatContentType ResolveContentType(string kind, JsonElement attachment)
    {
        string type = GetString(attachment, "type");
        switch (string.IsNullOrEmpty(type) ? kind : type)
        {
            case "text":
                return ChatContentType.Text;
            case "image":
                return ChatContentType.Image;
            case "sticker":
                return ChatContentType.Sticker;
            case "gif":
                return ChatContentType.Gif;
            case "audio":
                return ChatContentType.Voice;
            case "video":
                return ChatContentType.Video;
            case "file":
                return ChatContentType.File;
            case "location":
                return ChatContentType.Location;
            case "link":
                return ChatContentType.Link;
            case "business_card":
                return ChatContentType.Card;
            case "list":
            case "template":
                return ChatContentType.Template;
            default:
                return ChatContentType.Unknown;
        }
    }

    /// <summary>
    /// Checks in order: message text, then "lat,lng" for a location attachment, then payload
    /// description, then payload name. Returns empty when none is present.
    /// </summary>
    private static string ResolveContent(JsonElement message, JsonElement attachment)
    {
        string text = GetString(message, "text");
        if (!string.IsNullOrEmpty(text))
        {
            return text;
        }
        JsonElement payload = GetObject(attachment, "payload");
        if (GetString(attachment, "type") == "location")
        {
            JsonElement coords = GetObject(payload, "coordinates");
            string lat = GetString(coords, "latitude");
            string lng = GetString(coords, "longitude");
            // Latitude 10.7 and longitude 106.6 give "10.7,106.6". With only latitude the result
            // is "10.7,", and with neither it is empty.
            return string.IsNullOrEmpty(lat) && string.IsNullOrEmpty(lng) ? string.Empty : lat + "," + lng;
        }
        string description = GetString(payload, "description");
        if (!string.IsNullOrEmpty(description))
        {
            return description;
        }
        return GetString(payload, "name");
    }

    /// <summary>
    /// Prefers payload.url, then payload.thumbnail, and returns null when both are empty.
    /// </summary>
    private static string? ResolveAttachmentUrl(JsonElement attachment)
    {
        JsonElement payload = GetObject(attachment, "payload");
        string url = GetString(payload, "url");
        if (string.IsNullOrEmpty(url))
        {
            url = GetString(payload, "thumbnail");
        }
        return NullIfEmpty(url);
    }

    private static JsonElement FirstAttachment(JsonElement message)
    {
        if (message.ValueKind == JsonValueKind.Object
            && message.TryGetProperty("attachments", out var attachments) && attachments.ValueKind == JsonValueKind.Array)
        {
            // Returns the first array item whatever its kind. An empty array, a non-array or a
            // missing message give default, whose ValueKind is Undefined.
            foreach (var item in attachments.EnumerateArray())
            {
                return item;
            }
        }
        return default;
    }

    private static DateTimeOffset ReadTimestamp(JsonElement root)
    {
        string raw = GetString(root, "timestamp");
        if (!long.TryParse(raw, out var epochMs) || epochMs <= 0)
        {
            return DateTimeOffset.Now;
        }
        // Converts epoch milliseconds to the server's local time zone, the same conversion used
        // for receipt watermarks.
        return DateTimeOffset.FromUnixTimeMilliseconds(epochMs).ToLocalTime();
    }

    private static string? NullIfEmpty(string value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Returns the property whatever its kind, not only objects; callers rely on reads from a
    /// non-object coming back empty.
    /// </summary>
    private static JsonElement GetObject(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var value))
        {
            return default;
        }
        return value;
    }

    /// <summary>
    /// Strings come back as they are and numbers as their raw JSON text, so 123 and "123" read the
    /// same. Booleans, null, objects and arrays give empty.
    /// </summary>
    private static string GetString(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var value))
        {
            return string.Empty;
        }
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.ToString(),
            _ => string.Empty
        };
    }
}
