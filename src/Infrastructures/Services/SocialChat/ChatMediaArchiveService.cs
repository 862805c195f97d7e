/*
 * Copies chat attachments from platform links onto this server's media storage and rewrites each
 * message to point at the stored copy. ArchivePendingAsync resolves the storage root and the URL
 * base of own links, then selects a batch of recent, unarchived messages of archivable types. It
 * passes each message to ArchiveOneAsync and counts the outcome. ArchiveOneAsync records the path
 * of a link already on this server, or marks the message gone through MarkGoneAsync, or leaves it
 * for a later run, or streams the file to disk under a size cap and saves the new path and URL. A
 * message leaves the pending set once it has either a system path or an archive error.
 */
using System.Net;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.AppSettings;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Tải tệp đính kèm chat (ảnh, video, tin thoại, tệp) từ link nền tảng về máy chủ rồi thay link
/// nền tảng bằng link của mình — link Zalo chết sau khoảng 14 ngày. Mỗi lượt tối đa 30 tin, chỉ
/// tin trong 90 ngày; tệp đã chết thì ghi lý do và thôi thử.
/// </summary>
public class ChatMediaArchiveService : IChatMediaArchiveService
{
    /// <summary>
    /// Name passed to IHttpClientFactory.CreateClient for every download.
    /// </summary>
    public const string HttpClientName = "ChatMediaArchive";
    private const int BatchSize = 30;
    private const int MaxAgeDays = 90;
    /// <summary>
    /// 50 × 1024 × 1024 = 52,428,800 bytes. This limit is checked against Content-Length and again
    /// while streaming.
    /// </summary>
    private const long MaxFileBytes = 50L * 1024 * 1024;
    private const string FolderName = "Chat";

    /// <summary>
    /// Messages of any other content type are never selected.
    /// </summary>
    private static readonly ChatContentType[] ArchivableTypes =
    [
        ChatContentType.Image, ChatContentType.Gif, ChatContentType.Video,
        ChatContentType.Voice, ChatContentType.Audio, ChatContentType.File
    ];

    private readonly IRepository<ChatMessage> _messageRepository;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IAppConfigService _appConfigService;
    private readonly IUnifiedMediaService _unifiedMediaService;
    private readonly ILogger<ChatMediaArchiveService> _logger;
    private readonly MediaProcessingSettings _mediaSettings;

    public ChatMediaArchiveService(
        IRepository<ChatMessage> messageRepository,
        IHttpClientFactory httpClientFactory,
        IAppConfigService appConfigService,
        IUnifiedMediaService unifiedMediaService,
        ILogger<ChatMediaArchiveService> logger,
        IOptions<MediaProcessingSettings> mediaSettings)
    {
        _messageRepository = messageRepository;
        _httpClientFactory = httpClientFactory;
        _appConfigService = appConfigService;
        _unifiedMediaService = unifiedMediaService;
        _logger = logger;
        _mediaSettings = mediaSettings.Value;
    }

    public async Task<ChatMediaArchiveRunResult> ArchivePendingAsync(CancellationToken cancellationToken = default)
    {
        var result = new ChatMediaArchiveRunResult();
        // The app config key wins over MediaProcessingSettings.RootPath, which is used only when
        // the key is blank.
        var rootPath = await _appConfigService.GetConfigValueAsync("Media.RootPath");
        // Without the key, the root the framework's media storage writes to, made absolute as it
        // does, so the media service maps the stored path to its URL (as ChatAttachmentService).
        if (string.IsNullOrWhiteSpace(rootPath)) rootPath = _mediaSettings.RootPath;
        if (!string.IsNullOrWhiteSpace(rootPath)) rootPath = Path.GetFullPath(rootPath);
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            _logger.LogWarning("Cấu hình Media.RootPath rỗng — không lưu được tệp đính kèm chat");
            result.ConfigMissing = true;
            return result;
        }

        // Our own links start with the URL the media service gives the storage root.
        var ownBase = (await _unifiedMediaService.GetUrlBySystemPathAsync(rootPath) ?? string.Empty).TrimEnd('/');

        // Messages with an AttachmentArchiveError are never picked again. WillRetry messages keep
        // neither field set, so the next run selects them again while they are within 90 days.
        var since = DateTimeOffset.Now.AddDays(-MaxAgeDays);
        // Newest first: old platform links are the likeliest to be dead already.
        var pending = await _messageRepository.Query()
            .Where(m => m.AttachmentUrl != null && m.AttachmentUrl != ""
                        && m.AttachmentSystemPath == null
                        && m.AttachmentArchiveError == null
                        && m.SentAt >= since
                        && ArchivableTypes.Contains(m.ContentType))
            .OrderByDescending(m => m.SentAt).ThenByDescending(m => m.Id)
            .Take(BatchSize)
            .ToListAsync(cancellationToken);

        foreach (var message in pending)
        {
            // Cancellation is checked between messages, so a message already started finishes or
            // fails on its own.
            cancellationToken.ThrowIfCancellationRequested();
            ArchiveOutcome outcome;
            try
            {
                outcome = await ArchiveOneAsync(message, rootPath, ownBase, cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "Không lưu được tệp đính kèm của tin {MessageId}, lượt sau thử lại", message.Id);
                outcome = ArchiveOutcome.WillRetry;
            }
            result.Count(outcome);
        }

        return result;
    }

    private async Task<ArchiveOutcome> ArchiveOneAsync(ChatMessage message, string rootPath, string ownBase, CancellationToken cancellationToken)
    {
        var url = message.AttachmentUrl!;
        if (!string.IsNullOrEmpty(ownBase) && url.StartsWith(ownBase + "/", StringComparison.OrdinalIgnoreCase))
        {
            // Already on this server: only the system path is missing.
            var relative = Uri.UnescapeDataString(url.Substring(ownBase.Length + 1)).Replace('/', Path.DirectorySeparatorChar);
            message.AttachmentSystemPath = Path.Combine(rootPath, relative);
            message.UpdatedTime = DateTimeOffset.Now;
            await _messageRepository.UpdateAsync(message);
            return ArchiveOutcome.AlreadyOwn;
        }

        // A link that is not absolute http or https can never be downloaded, so it is marked
        // final.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return await MarkGoneAsync(message, "Link tệp không hợp lệ");
        }

        var client = _httpClientFactory.CreateClient(HttpClientName);
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once headers arrive, so status and Content-Length are
            // checked before the body is read, and the body is then streamed.
            response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogInformation(ex, "Không tải được tệp của tin {MessageId}, lượt sau thử lại", message.Id);
            return ArchiveOutcome.WillRetry;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return ArchiveOutcome.WillRetry;
        }

        using (response)
        {
            var status = (int)response.StatusCode;
            // Redirects are not followed: a dead platform link redirects to a placeholder page.
            if (status is >= 300 and < 400 || response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone or HttpStatusCode.Forbidden)
            {
                return await MarkGoneAsync(message, $"Nền tảng trả {status} — tệp không còn");
            }
            if (!response.IsSuccessStatusCode)
            {
                return ArchiveOutcome.WillRetry;
            }
            // Without a Content-Length only the streaming check applies. The MB figures use
            // integer division: a length of 52,500,000 is over the limit yet reads as 50 MB in the
            // reason.
            if (response.Content.Headers.ContentLength is long length && length > MaxFileBytes)
            {
                return await MarkGoneAsync(message, $"Tệp nặng {length / 1024 / 1024} MB, vượt giới hạn {MaxFileBytes / 1024 / 1024} MB");
            }

            var now = DateTimeOffset.Now;
            // Files go under Images/Chat/year/month/day below the root. Month and day are not
            // zero-padded, so the ninth month is folder 9.
            var folderPath = Path.Combine(rootPath, "Images", FolderName, now.Year.ToString(), now.Month.ToString(), now.Day.ToString());
            // The "N" format gives 32 hex digits without hyphens, so each download gets its own
            // file name.
            var filePath = Path.Combine(folderPath, $"chat-{Guid.NewGuid():N}{ExtensionOf(response, uri, message.ContentType)}");
            Directory.CreateDirectory(folderPath);
            try
            {
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
                // CreateNew throws instead of overwriting if a file with this name already exists.
                await using var target = new FileStream(filePath, FileMode.CreateNew);
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    total += read;
                    // The running total is checked before the chunk is written, so the chunk that
                    // crosses the limit never reaches disk.
                    if (total > MaxFileBytes)
                    {
                        throw new InvalidDataException("Tệp vượt giới hạn dung lượng");
                    }
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
            }
            catch (InvalidDataException)
            {
                // The size overrun is final: the partial file is removed and the message is marked
                // gone.
                TryDelete(filePath);
                return await MarkGoneAsync(message, $"Tệp vượt giới hạn {MaxFileBytes / 1024 / 1024} MB");
            }
            catch
            {
                // Any other failure removes the partial file and rethrows. The caller then counts
                // it as WillRetry, or propagates a requested cancellation.
                TryDelete(filePath);
                throw;
            }

            // Setting the system path and replacing the platform link with the own URL removes the
            // message from the next run's query.
            message.AttachmentSystemPath = filePath;
            message.AttachmentUrl = await _unifiedMediaService.GetUrlBySystemPathAsync(filePath);
            message.UpdatedTime = DateTimeOffset.Now;
            await _messageRepository.UpdateAsync(message);
            return ArchiveOutcome.Archived;
        }
    }

    private async Task<ArchiveOutcome> MarkGoneAsync(ChatMessage message, string reason)
    {
        // Only the stored reason is cut to 255 characters; the log line keeps the full text.
        message.AttachmentArchiveError = reason.Length > 255 ? reason[..255] : reason;
        message.UpdatedTime = DateTimeOffset.Now;
        await _messageRepository.UpdateAsync(message);
        _logger.LogInformation("Thôi lưu tệp của tin {MessageId}: {Reason}", message.Id, reason);
        return ArchiveOutcome.Gone;
    }

    private static string ExtensionOf(HttpResponseMessage response, Uri uri, ChatContentType contentType)
    {
        // GetExtension returns "" when the path has none. Extensions of up to 6 characters
        // including the dot, such as ".jpeg", are kept lowercased, and longer ones fall through.
        var fromPath = Path.GetExtension(uri.AbsolutePath);
        if (!string.IsNullOrEmpty(fromPath) && fromPath.Length <= 6)
        {
            return fromPath.ToLowerInvariant();
        }
        // Falls back to the response's MIME type, then to a default per message content type, and
        // finally to ".bin".
        return response.Content.Headers.ContentType?.MediaType switch
        {
            "image/jpeg" => ".jpg",
            "image/png" => ".png",
            "image/gif" => ".gif",
            "image/webp" => ".webp",
            "video/mp4" => ".mp4",
            "audio/mpeg" => ".mp3",
            "audio/aac" => ".aac",
            "audio/mp4" or "audio/x-m4a" => ".m4a",
            "application/pdf" => ".pdf",
            _ => contentType switch
            {
                ChatContentType.Image => ".jpg",
                ChatContentType.Gif => ".gif",
                ChatContentType.Video => ".mp4",
                ChatContentType.Voice or ChatContentType.Audio => ".aac",
                _ => ".bin"
            }
        };
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Only IOException is swallowed here; other exceptions from the delete propagate.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (IOException)
        {
            // A partial file left behind is harmless: nothing points at it.
        }
    }
}
