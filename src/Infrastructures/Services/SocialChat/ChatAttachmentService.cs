using System.Text.RegularExpressions;
using Lada.Framework.Infrastructures.AppSettings;
using Lada.Framework.Infrastructures.Services;
using Microsoft.Extensions.Options;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Lưu ảnh gửi khách của Chat nhân viên lên kênh mạng xã hội.
/// </summary>
public class ChatAttachmentService : IChatAttachmentService
{
    /// <summary>Giới hạn ảnh Zalo Free — quá 1 MB phải chủ động báo lỗi cho nhân viên.</summary>
    public const long MaxImageBytes = 1_048_576L;

    /// <summary>Thư mục con cho ảnh mẫu trả lời sẵn.</summary>
    public const string QuickReplySubFolder = "QuickReplies";

    /// <summary>Mẫu thư mục con — chỉ chữ/số 1–50 ký tự, chống path traversal từ SubFolder.</summary>
    private static readonly Regex SubFolderPattern = new("^[A-Za-z0-9]{1,50}$", RegexOptions.Compiled);

    private static readonly byte[] JpegSignature = { 0xFF, 0xD8, 0xFF };
    private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47 };

    /// <summary>
    /// Media/Images/Chat — thư mục lưu ảnh chat; không xóa tự động file nào.
    /// </summary>
    private const string FolderName = "Chat";

    private readonly IUnifiedMediaService _unifiedMediaService;
    private readonly IAppConfigService _appConfigService;
    private readonly ILogger<ChatAttachmentService> _logger;
    private readonly MediaProcessingSettings _mediaSettings;

    public ChatAttachmentService(
        IUnifiedMediaService unifiedMediaService,
        IAppConfigService appConfigService,
        ILogger<ChatAttachmentService> logger,
        IOptions<MediaProcessingSettings> mediaSettings)
    {
        _unifiedMediaService = unifiedMediaService;
        _appConfigService = appConfigService;
        _logger = logger;
        _mediaSettings = mediaSettings.Value;
    }

    /// <inheritdoc />
    public async Task<ChatAttachmentResult> SaveImageAsync(IFormFile file, string? subFolder = null)
    {
        // Runs before any file check, so a bad caller value is reported as a server fault even
        // when no file was chosen.
        if (subFolder != null && !SubFolderPattern.IsMatch(subFolder))
        {
            // Giá trị sai phía người gọi, không phải do người dùng gõ.
            _logger.LogError("Thư mục con ảnh chat không hợp lệ: {SubFolder}", subFolder);
            // Reuses the generic storage failure text so staff are not shown caller details.
            return ChatAttachmentResult.Fail("Không lưu được ảnh trên máy chủ. Báo quản trị hệ thống.");
        }

        if (file == null || file.Length == 0)
        {
            return ChatAttachmentResult.Fail("Chưa chọn tệp ảnh.");
        }

        // Kiểm dung lượng ngay ở đây để báo lỗi đúng chỗ cho nhân viên.
        if (file.Length > MaxImageBytes)
        {
            // Integer division rounds down, so a file of 1,049,000 bytes reports 1024 KB against a
            // 1024 KB limit.
            return ChatAttachmentResult.Fail(
                $"Ảnh nặng {file.Length / 1024} KB, vượt giới hạn {MaxImageBytes / 1024} KB của Zalo. " +
                $"Hãy giảm dung lượng rồi gửi lại.");
        }

        // Đối chiếu chữ ký tệp thay vì tin Content-Type trình duyệt gửi — Zalo Free chỉ nhận JPG/PNG.
        var extension = await DetectImageExtensionAsync(file);
        // A null here also covers a stream read that threw, so read errors reach staff as a format
        // message.
        if (extension == null)
        {
            return ChatAttachmentResult.Fail("Chỉ gửi được ảnh JPG hoặc PNG — đây là định dạng duy nhất Zalo nhận.");
        }

        // Ghi vào chỗ Cấu hình hệ thống đã trỏ (Media.RootPath) để kho ảnh chung đọc được.
        string? rootPath;
        try
        {
            // A throwing config read and an empty value give staff the same message; only the log
            // tells them apart.
            rootPath = await _appConfigService.GetConfigValueAsync("Media.RootPath");
            // Without the key, the root the framework's media storage writes to; made absolute
            // as it does, so the media service maps the written path to its URL.
            if (string.IsNullOrWhiteSpace(rootPath)) rootPath = _mediaSettings.RootPath;
            if (!string.IsNullOrWhiteSpace(rootPath)) rootPath = Path.GetFullPath(rootPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Không đọc được cấu hình Media.RootPath");
            return ChatAttachmentResult.Fail("Máy chủ chưa cấu hình chỗ lưu tệp. Báo quản trị hệ thống.");
        }

        if (string.IsNullOrWhiteSpace(rootPath))
        {
            _logger.LogError("Cấu hình Media.RootPath rỗng — không lưu được ảnh chat");
            return ChatAttachmentResult.Fail("Máy chủ chưa cấu hình chỗ lưu tệp. Báo quản trị hệ thống.");
        }

        // Có thư mục con (ảnh mẫu) thì thêm tầng nó ngay sau FolderName.
        var now = DateTimeOffset.Now;
        // Uses server local time, so the date folders follow the server's clock, not the staff
        // member's time zone.
        var relativeDir = subFolder == null
            ? Path.Combine("Images", FolderName, now.Year.ToString(), now.Month.ToString(), now.Day.ToString())
            : Path.Combine("Images", FolderName, subFolder, now.Year.ToString(), now.Month.ToString());
        // Day-level folders are used only without a subfolder; quick-reply images share one folder
        // per month.
        var folderPath = Path.Combine(rootPath, relativeDir);
        // A fresh GUID name means two uploads in the same folder never collide, and
        // FileMode.Create only overwrites on a GUID clash.
        var newFileName = $"chat-{Guid.NewGuid():N}{extension}";
        var filePath = Path.Combine(folderPath, newFileName);

        try
        {
            Directory.CreateDirectory(folderPath);

            // The upload stream is opened a second time here, after the header read, and copied
            // from its start.
            await using var target = new FileStream(filePath, FileMode.Create);
            await using var source = file.OpenReadStream();
            await source.CopyToAsync(target);
        }
        catch (Exception ex)
        {
            // Ghi kèm thư mục để quản trị phân biệt lỗi cấu hình Media.RootPath
            // với lỗi vận hành như hết chỗ hoặc đĩa hỏng.
            _logger.LogError(ex, "Không ghi được ảnh chat xuống {FolderPath}", folderPath);
            return ChatAttachmentResult.Fail("Không lưu được ảnh trên máy chủ. Thử lại hoặc báo quản trị hệ thống.");
        }

        // The URL is resolved from the absolute path just written, so it depends on Media.RootPath
        // matching what the media service maps.
        var url = await _unifiedMediaService.GetUrlBySystemPathAsync(filePath!);
        return ChatAttachmentResult.Ok(filePath!, url);
    }

    /// <summary>
    /// Nhận diện JPG/PNG theo chữ ký đầu tệp. Dùng <c>ReadAtLeastAsync</c> thay vì gọi thẳng
    /// <c>ReadAsync</c>, vì một lần đọc có thể trả về ít byte hơn 4 dù tệp còn dài hơn.
    /// Tệp quá ngắn hoặc lỗi đọc luồng đều trả null, coi như không phải ảnh hợp lệ.
    /// </summary>
    private static async Task<string?> DetectImageExtensionAsync(IFormFile file)
    {
        var header = new byte[4];
        try
        {
            await using var stream = file.OpenReadStream();
            // Returns however many bytes arrived when the stream is shorter than four; the check
            // below turns that into null.
            var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false);
            if (read < header.Length)
            {
                return null;
            }
        }
        catch
        {
            return null;
        }

        // Only the first three bytes are compared for JPEG; the fourth header byte is ignored.
        if (header.AsSpan(0, JpegSignature.Length).SequenceEqual(JpegSignature))
        {
            return ".jpg";
        }

        if (header.AsSpan(0, PngSignature.Length).SequenceEqual(PngSignature))
        {
            return ".png";
        }

        return null;
    }
}
