/*
 * Turns a raw Facebook Page webhook JSON body into a WebhookParseResult, and checks both the
 * HMAC-SHA256 request signature and the subscribe verify handshake. Parse walks each entry's
 * messaging array and hands every event to ReadEvent. ReadEvent routes the event by the first key
 * it finds among message, delivery, read and reaction, and appends to one of five shared lists:
 * messages, per-message delivery statuses, watermarks, reactions and skipped events. When nothing
 * usable comes out, the skipped events are folded into one ignore or unsupported result; otherwise
 * only the unsupported reasons surface, as notices. GetObject and GetString return default or
 * empty values instead of throwing, so absent fields become empty strings.
 */
using Lada.Framework.Data.Enums;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;

public class FacebookWebhookParser : IWebhookParser
{
    public const string SignatureHeader = "X-Hub-Signature-256";

    private const string SignaturePrefix = "sha256=";

    public const string SubscribeMode = "subscribe";

    /// <summary>
    /// App id used to drop echoes of messages this app sent itself; an empty value turns that check
    /// off.
    /// </summary>
    private readonly string _ownAppId;

    public FacebookWebhookParser(string ownAppId = null)
    {
        // A null id becomes empty, so ParseEcho's own-app check is skipped and every echo with a
        // recipient is kept.
        _ownAppId = ownAppId ?? string.Empty;
    }

    public SocialPlatform Platform => SocialPlatform.Facebook;

    public WebhookParseResult Parse(string rawBody)
    {
        // Blank or whitespace-only bodies are rejected as unsupported before any JSON parsing.
        if (string.IsNullOrWhiteSpace(rawBody))
        {
            return WebhookParseResult.Unsupported("Thân request rỗng");
        }
        JsonElement root;
        try
        {
            using JsonDocument doc = JsonDocument.Parse(rawBody);
            // The JsonDocument is disposed when the try block ends, so the root is cloned to stay
            // usable afterwards.
            root = doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Only JsonException is caught, so a malformed body returns an unsupported result
            // instead of throwing.
            return WebhookParseResult.Unsupported("Thân request không phải JSON hợp lệ");
        }
        // A missing object field reads as an empty string, so it fails this check and is ignored
        // with an empty event name.
        string objectType = GetString(root, "object");
        if (objectType != "page")
        {
            return WebhookParseResult.Ignore($"Không phải webhook của Page: object = {objectType}", objectType);
        }
        if (!root.TryGetProperty("entry", out var entries) || entries.ValueKind != JsonValueKind.Array)
        {
            return WebhookParseResult.Unsupported("Payload không có mảng entry");
        }
        List<NormalizedMessage> messages = new List<NormalizedMessage>();
        List<DeliveryStatusUpdate> deliveries = new List<DeliveryStatusUpdate>();
        List<DeliveryWatermarkUpdate> watermarks = new List<DeliveryWatermarkUpdate>();
        List<MessageReactionUpdate> reactions = new List<MessageReactionUpdate>();
        List<SkippedEvent> skipped = new List<SkippedEvent>();
        foreach (var entry in entries.EnumerateArray())
        {
            // Entries without a messaging array add no output; NoticeForEntryWithoutMessaging
            // classifies them as skipped.
            if (!entry.TryGetProperty("messaging", out var messagingList) || messagingList.ValueKind != JsonValueKind.Array)
            {
                skipped.Add(NoticeForEntryWithoutMessaging(entry));
                continue;
            }
            // The entry's page id is passed down only for reactions, where it decides whether the
            // page itself reacted.
            string pageIdCuaEntry = GetString(entry, "id");
            foreach (var ev in messagingList.EnumerateArray())
            {
                ReadEvent(ev, pageIdCuaEntry, messages, deliveries, watermarks, reactions, skipped);
            }
        }
        // The result is built only from skipped events when all four output lists are empty.
        if (messages.Count == 0 && deliveries.Count == 0 && watermarks.Count == 0 && reactions.Count == 0)
        {
            return SummarizeSkipped(skipped);
        }
        // When there is output, by-design skips are dropped, and unsupported reasons are
        // de-duplicated into notices.
        IEnumerable<string> notices = (from x in skipped
                                       where x.Kind == WebhookIgnoreKind.Unsupported
                                       select x.Reason).Distinct();
        return new WebhookParseResult
        {
            Messages = messages,
            DeliveryUpdates = deliveries,
            WatermarkUpdates = watermarks,
            ReactionUpdates = reactions,
            UnsupportedNotices = notices.ToArray()
        };
    }

    public bool VerifySignature(WebhookRequestContext ctx, string secret)
    {
        // An empty secret always fails, so an unconfigured secret can never verify a request.
        if (string.IsNullOrEmpty(secret))
        {
            return false;
        }
        string header = ctx.Header("X-Hub-Signature-256").Trim();
        // The prefix match ignores case; the hex after it is lowercased so that upper- or
        // lower-case digests both compare.
        if (!header.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        string providedHex = header.Substring("sha256=".Length).Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(providedHex))
        {
            return false;
        }
        using HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        // The HMAC covers the UTF-8 encoding of RawBody, so that string must reproduce the bytes
        // that were sent. Convert.ToHexString gives uppercase, hence the lowercasing; a SHA-256
        // digest is 64 hex characters.
        string expectedHex = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(ctx.RawBody))).ToLowerInvariant();
        // FixedTimeEquals takes the same time whatever the content, and returns false when the
        // lengths differ.
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expectedHex), Encoding.ASCII.GetBytes(providedHex));
    }

    private static WebhookParseResult SummarizeSkipped(List<SkippedEvent> skipped)
    {
        // With no skipped events either, the payload simply held nothing in scope.
        if (skipped.Count == 0)
        {
            return WebhookParseResult.Ignore("Payload không có sự kiện nào thuộc phạm vi xử lý");
        }
        // Distinct reasons are joined with "; " so the single result explains every skip.
        string reason = string.Join("; ", (from x in skipped
                                           select x.Reason).Distinct());
        // SkippedEvent is a struct, so when no unsupported item exists, FirstOrDefault returns a
        // default value whose Reason is null; the null check below detects that.
        SkippedEvent firstUnsupported = skipped.FirstOrDefault((SkippedEvent x) => x.Kind == WebhookIgnoreKind.Unsupported);
        // Unsupported outranks by-design and uses the first unsupported event name. For example,
        // skips of [ByDesign "changes", Unsupported "standby"] give Unsupported with event name
        // "standby".
        if (firstUnsupported.Reason != null)
        {
            return WebhookParseResult.Unsupported(reason, firstUnsupported.EventName);
        }
        return WebhookParseResult.Ignore(reason, skipped[0].EventName);
    }

    public static bool IsValidVerifyRequest(string mode, string verifyToken, string expectedToken)
    {
        // An empty expected token fails, so the handshake cannot pass while the token is
        // unconfigured.
        if (string.IsNullOrEmpty(expectedToken) || string.IsNullOrEmpty(verifyToken))
        {
            return false;
        }
        // The mode must be exactly "subscribe"; the comparison is ordinal and case-sensitive.
        if (!string.Equals(mode, "subscribe", StringComparison.Ordinal))
        {
            return false;
        }
        byte[] expected = Encoding.UTF8.GetBytes(expectedToken);
        byte[] provided = Encoding.UTF8.GetBytes(verifyToken);
        // Tokens are compared as UTF-8 bytes in constant time; tokens of different lengths fail.
        return CryptographicOperations.FixedTimeEquals(expected, provided);
    }

    private void ReadEvent(JsonElement messagingEvent, string pageIdCuaEntry, List<NormalizedMessage> messages, List<DeliveryStatusUpdate> deliveries, List<DeliveryWatermarkUpdate> watermarks, List<MessageReactionUpdate> reactions, List<SkippedEvent> skipped)
    {
        // Non-object events are dropped silently and are not recorded as skipped.
        if (messagingEvent.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        // The order of checks matters: an event that also carries delivery, read or reaction is
        // handled only as a message.
        if (messagingEvent.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.Object)
        {
            // Only a JSON true marks an echo; a string "true" or an absent flag goes to
            // ParseUserMessage.
            bool isEcho = message.TryGetProperty("is_echo", out var flag) && flag.ValueKind == JsonValueKind.True;
            NormalizedMessage normalized = (isEcho ? ParseEcho(messagingEvent, message, skipped) : ParseUserMessage(messagingEvent, message, skipped));
            if (normalized != null)
            {
                messages.Add(normalized);
            }
            return;
        }
        if (messagingEvent.TryGetProperty("delivery", out var delivery) && delivery.ValueKind == JsonValueKind.Object)
        {
            ParseDelivery(messagingEvent, delivery, deliveries, watermarks, skipped);
            return;
        }
        if (messagingEvent.TryGetProperty("read", out var read) && read.ValueKind == JsonValueKind.Object)
        {
            ParseRead(messagingEvent, read, watermarks, skipped);
            return;
        }
        if (messagingEvent.TryGetProperty("reaction", out var reaction) && reaction.ValueKind == JsonValueKind.Object)
        {
            ParseReaction(messagingEvent, reaction, pageIdCuaEntry, reactions, skipped);
            return;
        }
        // The event name is the first property other than sender, recipient and timestamp. For
        // example, {"sender":…,"postback":{…}} gives "postback"; if there is none, the name is
        // null and the reason uses a fallback text.
        string eventName = messagingEvent.EnumerateObject().Select((JsonProperty p) => p.Name).FirstOrDefault((string n) => n != "sender" && n != "recipient" && n != "timestamp");
        skipped.Add(SkippedEvent.Unsupported("Sự kiện chưa hỗ trợ: " + (eventName ?? "không xác định"), eventName));
    }

    private static void ParseReaction(JsonElement messagingEvent, JsonElement reaction, string pageIdCuaEntry, List<MessageReactionUpdate> reactions, List<SkippedEvent> skipped)
    {
        string senderId = GetString(GetObject(messagingEvent, "sender"), "id");
        string recipientId = GetString(GetObject(messagingEvent, "recipient"), "id");
        // The page reacted when the sender equals the entry's page id. For example, entry "P1",
        // sender "P1" and recipient "U9" give user U9, channel P1 and ByChannelOwner true. With an
        // empty page id, every reaction counts as the user's.
        bool byChannelOwner = !string.IsNullOrEmpty(pageIdCuaEntry) && string.Equals(senderId, pageIdCuaEntry, StringComparison.Ordinal);
        string externalUserId = (byChannelOwner ? recipientId : senderId);
        string channelId = (byChannelOwner ? senderId : recipientId);
        // This check runs on the resolved user id, which is the recipient when the page reacted.
        if (string.IsNullOrEmpty(externalUserId))
        {
            skipped.Add(SkippedEvent.Unsupported("Sự kiện message_reactions thiếu sender.id", "reaction"));
            return;
        }
        string externalMessageId = GetString(reaction, "mid");
        if (string.IsNullOrEmpty(externalMessageId))
        {
            skipped.Add(SkippedEvent.Unsupported("Sự kiện message_reactions thiếu reaction.mid", "reaction"));
            return;
        }
        // Only an exact, case-sensitive "unreact" means removal; any other or missing action
        // counts as adding a reaction.
        bool isRemoved = string.Equals(GetString(reaction, "action"), "unreact", StringComparison.Ordinal);
        string emoji = GetString(reaction, "emoji");
        // An emoji is required only when adding; a removal stores Emoji as null.
        if (!isRemoved && string.IsNullOrEmpty(emoji))
        {
            skipped.Add(SkippedEvent.Unsupported("Sự kiện message_reactions thiếu reaction.emoji", "reaction"));
            return;
        }
        reactions.Add(new MessageReactionUpdate
        {
            ExternalChannelId = channelId,
            ExternalUserId = externalUserId,
            ExternalMessageId = externalMessageId,
            Emoji = (isRemoved ? null : emoji),
            IsRemoved = isRemoved,
            ByChannelOwner = byChannelOwner
        });
    }

    /// <summary>
    /// Returns null rather than an empty string when reply_to or its mid is absent, so non-replies
    /// carry no reply id.
    /// </summary>
    private static string ReadRepliedMessageId(JsonElement message)
    {
        JsonElement replyTo = GetObject(message, "reply_to");
        if (replyTo.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        string mid = GetString(replyTo, "mid");
        if (!string.IsNullOrEmpty(mid))
        {
            return mid;
        }
        return null;
    }

    /// <summary>
    /// A "changes" entry is skipped by design and a "standby" entry as unsupported. Anything else
    /// is unsupported with a null event name, which SummarizeSkipped then passes on as the event
    /// name.
    /// </summary>
    private static SkippedEvent NoticeForEntryWithoutMessaging(JsonElement entry)
    {
        if (entry.TryGetProperty("changes", out var _))
        {
            return SkippedEvent.ByDesign("Entry mang \"changes\" (field của Trang, không phải tin nhắn)", "changes");
        }
        if (entry.TryGetProperty("standby", out var _))
        {
            return SkippedEvent.Unsupported("Entry mang \"standby\": hội thoại đang do ứng dụng khác cầm lái, LADA chưa hỗ trợ bàn giao luồng", "standby");
        }
        return SkippedEvent.Unsupported("Entry không có mảng messaging và không nhận ra mang gì");
    }

    /// <summary>
    /// For a user message, the sender is the user and the recipient is the page channel; Direction
    /// keeps NormalizedMessage's Incoming default.
    /// </summary>
    private static NormalizedMessage ParseUserMessage(JsonElement messagingEvent, JsonElement message, List<SkippedEvent> skipped)
    {
        string senderId = GetString(GetObject(messagingEvent, "sender"), "id");
        string recipientId = GetString(GetObject(messagingEvent, "recipient"), "id");
        // Without a sender id, the message is recorded as skipped and null is returned, which
        // ReadEvent then leaves out.
        if (string.IsNullOrEmpty(senderId))
        {
            skipped.Add(SkippedEvent.Unsupported("Sự kiện messages thiếu sender.id", "messages"));
            return null;
        }
        // Only the first attachment drives content type, content and URL; any further attachments
        // are ignored.
        JsonElement attachment = FirstAttachment(message);
        return new NormalizedMessage
        {
            Platform = SocialPlatform.Facebook,
            ExternalChannelId = recipientId,
            ExternalUserId = senderId,
            ExternalMessageId = GetString(message, "mid"),
            ReplyToExternalMessageId = ReadRepliedMessageId(message),
            ContentType = ResolveContentType(message, attachment),
            Content = ResolveContent(message, attachment),
            AttachmentUrl = ResolveAttachmentUrl(attachment),
            Timestamp = ReadTimestamp(messagingEvent)
        };
    }

    /// <summary>
    /// Echoes reverse the roles: the sender is the page channel, the recipient is the user, and
    /// Direction is set to Outgoing.
    /// </summary>
    private NormalizedMessage ParseEcho(JsonElement messagingEvent, JsonElement message, List<SkippedEvent> skipped)
    {
        string senderId = GetString(GetObject(messagingEvent, "sender"), "id");
        string userId = GetString(GetObject(messagingEvent, "recipient"), "id");
        if (string.IsNullOrEmpty(userId))
        {
            skipped.Add(SkippedEvent.Unsupported("Sự kiện message_echoes thiếu recipient.id", "message_echoes"));
            return null;
        }
        // Only when an own app id is set, echoes whose app_id matches it are skipped by design.
        // Echoes from other apps are kept as outgoing messages, and a numeric app_id is compared
        // as its text.
        if (!string.IsNullOrEmpty(_ownAppId) && string.Equals(GetString(message, "app_id"), _ownAppId, StringComparison.Ordinal))
        {
            skipped.Add(SkippedEvent.ByDesign("Bỏ tiếng vọng của chính ứng dụng LADA — tin này đã được lưu lúc gửi", "message_echoes"));
            return null;
        }
        JsonElement attachment = FirstAttachment(message);
        return new NormalizedMessage
        {
            Platform = SocialPlatform.Facebook,
            ExternalChannelId = senderId,
            ExternalUserId = userId,
            Direction = ChatMessageDirection.Outgoing,
            ExternalMessageId = GetString(message, "mid"),
            ReplyToExternalMessageId = ReadRepliedMessageId(message),
            ContentType = ResolveContentType(message, attachment),
            Content = ResolveContent(message, attachment),
            AttachmentUrl = ResolveAttachmentUrl(attachment),
            Timestamp = ReadTimestamp(messagingEvent)
        };
    }

    private static void ParseDelivery(JsonElement messagingEvent, JsonElement delivery, List<DeliveryStatusUpdate> deliveries, List<DeliveryWatermarkUpdate> watermarks, List<SkippedEvent> skipped)
    {
        // Despite its name, this holds the recipient id, which becomes the channel for every
        // update below.
        string senderId = GetString(GetObject(messagingEvent, "recipient"), "id");
        int applied = 0;
        if (delivery.TryGetProperty("mids", out var mids) && mids.ValueKind == JsonValueKind.Array)
        {
            foreach (var midElement in mids.EnumerateArray())
            {
                // Non-string or empty mids are skipped without a notice.
                string mid = ((midElement.ValueKind == JsonValueKind.String) ? midElement.GetString() : null);
                if (!string.IsNullOrEmpty(mid))
                {
                    deliveries.Add(new DeliveryStatusUpdate
                    {
                        ExternalChannelId = senderId,
                        ExternalMessageId = mid,
                        Status = ChatDeliveryStatus.Delivered
                    });
                    // The applied counter counts status and watermark updates together. For
                    // example, mids ["m1","m2"] plus a valid watermark give 2 statuses, 1
                    // watermark and applied = 3.
                    applied++;
                }
            }
        }
        if (TryReadWatermark(messagingEvent, delivery, senderId, ChatDeliveryStatus.Delivered, out var update))
        {
            watermarks.Add(update);
            applied++;
        }
        // Only a delivery with neither a usable mid nor a watermark is reported as unsupported.
        if (applied == 0)
        {
            skipped.Add(SkippedEvent.Unsupported("Sự kiện message_deliveries không có mids lẫn watermark", "message_deliveries"));
        }
    }

    private static void ParseRead(JsonElement messagingEvent, JsonElement read, List<DeliveryWatermarkUpdate> watermarks, List<SkippedEvent> skipped)
    {
        // A read carries no mids, so it only yields a Seen watermark keyed by the recipient
        // channel.
        string senderId = GetString(GetObject(messagingEvent, "recipient"), "id");
        if (TryReadWatermark(messagingEvent, read, senderId, ChatDeliveryStatus.Seen, out var update))
        {
            watermarks.Add(update);
            return;
        }
        skipped.Add(SkippedEvent.Unsupported("Sự kiện message_reads không có watermark đọc được", "message_reads"));
    }

    private static bool TryReadWatermark(JsonElement messagingEvent, JsonElement payload, string channelId, ChatDeliveryStatus status, out DeliveryWatermarkUpdate update)
    {
        update = null;
        // The user is always the event's sender, for both delivery and read.
        string userId = GetString(GetObject(messagingEvent, "sender"), "id");
        string raw = GetString(payload, "watermark");
        // The watermark may be a JSON number or a numeric string, since GetString returns either
        // as text. Zero, negative, non-integer or missing values fail, and update stays null.
        if (string.IsNullOrEmpty(userId) || !long.TryParse(raw, out var epochMs) || epochMs <= 0)
        {
            return false;
        }
        update = new DeliveryWatermarkUpdate
        {
            ExternalChannelId = channelId,
            ExternalUserId = userId,
            Watermark = DateTimeOffset.FromUnixTimeMilliseconds(epochMs).ToLocalTime(),
            Status = status
        };
        return true;
    }

    private static ChatContentType ResolveContentType(JsonElement message, JsonElement attachment)
    {
        // With no attachment, FirstAttachment's default element makes GetString return empty, so
        // the kind falls back to text or Unknown.
        string kind = GetString(attachment, "type");
        if (string.IsNullOrEmpty(kind))
        {
            if (!string.IsNullOrEmpty(GetString(message, "text")))
            {
                return ChatContentType.Text;
            }
            return ChatContentType.Unknown;
        }
        switch (kind)
        {
            case "image":
                // An image carrying sticker_id, on the message or on the attachment payload, is
                // classed as Emoji rather than Image.
                if (!HasStickerId(message) && !HasStickerId(GetObject(attachment, "payload")))
                {
                    return ChatContentType.Image;
                }
                return ChatContentType.Emoji;
            case "sticker":
                return ChatContentType.Emoji;
            case "audio":
                return ChatContentType.Voice;
            case "video":
                return ChatContentType.Video;
            case "file":
                return ChatContentType.File;
            case "location":
                return ChatContentType.Location;
            case "fallback":
            case "template":
                return ChatContentType.Other;
            default:
                // Unrecognised attachment types map to Unknown, the same as a message with neither
                // attachment nor text.
                return ChatContentType.Unknown;
        }
    }

    private static bool HasStickerId(JsonElement element)
    {
        // Accepts a sticker_id given as a string or a number; a non-object element has none.
        return element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty("sticker_id", out var stickerId)
            && stickerId.ValueKind is JsonValueKind.String or JsonValueKind.Number;
    }

    private static string ResolveContent(JsonElement message, JsonElement attachment)
    {
        // Message text wins over any attachment-derived content.
        string text = GetString(message, "text");
        if (!string.IsNullOrEmpty(text))
        {
            return text;
        }
        if (attachment.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }
        JsonElement payload = GetObject(attachment, "payload");
        string kind = GetString(attachment, "type");
        if (kind == "location")
        {
            JsonElement coords = GetObject(payload, "coordinates");
            string lat = GetString(coords, "lat");
            string lng = GetString(coords, "long");
            if (!string.IsNullOrEmpty(lat) || !string.IsNullOrEmpty(lng))
            {
                // Joined as "lat,long": lat 10.5 and long 106.7 give "10.5,106.7". If only one is
                // present, its side is empty, for example "10.5,".
                return lat + "," + lng;
            }
            return string.Empty;
        }
        if (kind == "template" || kind == "fallback")
        {
            string title = GetString(attachment, "title");
            if (!string.IsNullOrEmpty(title))
            {
                return title;
            }
            // Falls back to the payload URL, which may be empty.
            return GetString(payload, "url");
        }
        // Media attachments get empty content; their URL goes to AttachmentUrl instead.
        return string.Empty;
    }

    private static string ResolveAttachmentUrl(JsonElement attachment)
    {
        if (attachment.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // Reads payload.url from the attachment and turns an empty result into null.
        string url = GetString(GetObject(attachment, "payload"), "url");
        if (!string.IsNullOrEmpty(url))
        {
            return url;
        }
        return null;
    }

    private static JsonElement FirstAttachment(JsonElement message)
    {
        if (message.ValueKind == JsonValueKind.Object && message.TryGetProperty("attachments", out var attachments) && attachments.ValueKind == JsonValueKind.Array)
        {
            // Returns the first array item whatever its kind; an empty array falls through to the
            // default.
            foreach (var item in attachments.EnumerateArray())
            {
                return item;
            }
        }
        // The default element is Undefined, which GetObject and GetString treat as missing.
        return default(JsonElement);
    }

    private static DateTimeOffset ReadTimestamp(JsonElement messagingEvent)
    {
        string raw = GetString(messagingEvent, "timestamp");
        // A missing, unparsable or non-positive timestamp falls back to the current time, so every
        // message has one.
        if (!long.TryParse(raw, out var epochMs) || epochMs <= 0)
        {
            return DateTimeOffset.Now;
        }
        return DateTimeOffset.FromUnixTimeMilliseconds(epochMs).ToLocalTime();
    }

    /// <summary>
    /// Returns the property whatever its kind, not only objects; callers check ValueKind where the
    /// kind matters.
    /// </summary>
    private static JsonElement GetObject(JsonElement parent, string name)
    {
        // A non-object parent, including the default Undefined element, yields default instead of
        // throwing.
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var value))
        {
            return default(JsonElement);
        }
        return value;
    }

    private static string GetString(JsonElement parent, string name)
    {
        if (parent.ValueKind != JsonValueKind.Object || !parent.TryGetProperty(name, out var value))
        {
            return string.Empty;
        }
        // Never returns null: numbers come back as their raw JSON text (id 12345 gives "12345"),
        // and bool, null, object or array values give an empty string.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.ToString(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Records why an event gave no output. Its default value has a null Reason, which
    /// SummarizeSkipped relies on to tell that no match was found.
    /// </summary>
    private readonly record struct SkippedEvent(WebhookIgnoreKind Kind, string Reason, string EventName)
    {
        public static SkippedEvent ByDesign(string reason, string eventName = null)
        {
            return new SkippedEvent(WebhookIgnoreKind.ByDesign, reason, eventName);
        }

        public static SkippedEvent Unsupported(string reason, string eventName = null)
        {
            return new SkippedEvent(WebhookIgnoreKind.Unsupported, reason, eventName);
        }
    }
}
