using System.Security.Cryptography;
using System.Text;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Quản lý kênh chat mạng xã hội.
///
/// Một token (cặp access/refresh) bị Zalo vô hiệu hoá ngay khi có token mới, nên mọi chỗ ghi token ở đây đều
/// giữ nguyên cặp cũ trong bộ nhớ và khôi phục lại nếu bước ghi DB thất bại (xem <see cref="RefreshOneAsync"/>).
/// </summary>
public class ChatChannelService : IChatChannelService
{
    private const string StateSecretConfigKey = "SocialChat:OAuthStateSecret";

    /// <summary>Tiền tố cache giữ token người dùng mới đổi được sau khi Facebook callback.</summary>
    private const string PendingTokenCachePrefix = "SocialChat:FacebookPendingToken:";

    /// <summary>
    /// Tiền tố cache ghi nhận các state <b>đã được CẤP ra</b> cho Facebook, kèm mã người dùng đã ký vào state.
    /// Callback Facebook đi qua trình duyệt nên không gửi kèm JWT; sổ này cùng chữ ký là bằng chứng duy nhất.
    /// </summary>
    private const string IssuedStateCachePrefix = "SocialChat:FacebookOAuthState:";

    /// <summary>Thời sống tối đa của một state đã ký.</summary>
    private static readonly TimeSpan StateTimeToLive = TimeSpan.FromMinutes(30);
    /// <summary>
    /// This must stay no longer than StateTimeToLive; otherwise the signature check would reject
    /// states that are still on record.
    /// </summary>
    private static readonly TimeSpan IssuedStateTimeToLive = TimeSpan.FromMinutes(15);
    /// <summary>
    /// A pending token lives 10 minutes from the callback. The page list and the connect call must
    /// both happen within that window.
    /// </summary>
    private static readonly TimeSpan PendingTokenTimeToLive = TimeSpan.FromMinutes(10);

    /// <summary>Giữ token mới đổi được giữa bước callback và bước chọn Page.</summary>
    private sealed record PendingFacebookToken(string AccessToken, int UserId);

    private readonly IRepository<ChatChannel> _channelRepository;
    private readonly IRepository<ChatChannelStaff> _channelStaffRepository;
    private readonly IRepository<Agency> _agencyRepository;
    private readonly IZaloApiService _zaloApiService;
    private readonly IFacebookApiService _facebookApiService;
    private readonly ISecretProtector _secretProtector;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly IMemoryCache _memoryCache;
    private readonly Microsoft.Extensions.Logging.ILogger<ChatChannelService> _logger;

    public ChatChannelService(
        IRepository<ChatChannel> channelRepository,
        IRepository<ChatChannelStaff> channelStaffRepository,
        IRepository<Agency> agencyRepository,
        IZaloApiService zaloApiService,
        IFacebookApiService facebookApiService,
        ISecretProtector secretProtector,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        IMemoryCache memoryCache,
        Microsoft.Extensions.Logging.ILogger<ChatChannelService> logger)
    {
        _channelRepository = channelRepository;
        _channelStaffRepository = channelStaffRepository;
        _agencyRepository = agencyRepository;
        _zaloApiService = zaloApiService;
        _facebookApiService = facebookApiService;
        _secretProtector = secretProtector;
        _configuration = configuration;
        _memoryCache = memoryCache;
        _logger = logger;
    }

    public async Task<List<ChatChannelItem>> GetAllAsync()
    {
        var entities = await _channelRepository.Query()
            .OrderByDescending(c => c.Id)
            .ToListAsync();

        var items = entities.Select(ToItem).ToList();
        await FillOrganizationAsync(items);
        return items;
    }

    /// <summary>
    /// Điền số nhân viên đang được phân và tên đại lý hiển thị bên cạnh mỗi kênh.
    /// Hai lần truy vấn gom Id bằng <c>Contains</c> – không lặp N+1.
    /// </summary>
    private async Task FillOrganizationAsync(IReadOnlyCollection<ChatChannelItem> items)
    {
        // Returning early avoids two queries with empty Contains lists.
        if (items.Count == 0)
            return;

        var channelIds = items.Select(i => i.Id).ToList();
        // Only active staff who have not left are counted. A channel with no such staff is absent
        // from the result and gets 0 below.
        var staffCounts = await _channelStaffRepository.Query()
            .Where(s => channelIds.Contains(s.ChatChannelId) && s.IsActive && s.LeftAt == null)
            .GroupBy(s => s.ChatChannelId)
            .Select(g => new { ChannelId = g.Key, Count = g.Count() })
            .ToListAsync();

        var agencyIds = items
            .Where(i => i.AgencyId.HasValue)
            .Select(i => i.AgencyId!.Value)
            .Distinct()
            .ToList();

        // This skips the agency query when no channel has an agency.
        var agencies = agencyIds.Count == 0
            ? []
            : await _agencyRepository.Query()
                .Where(a => agencyIds.Contains(a.Id))
                .Select(a => new { a.Id, a.Name })
                .ToListAsync();

        foreach (var item in items)
        {
            item.StaffCount = staffCounts.FirstOrDefault(c => c.ChannelId == item.Id)?.Count ?? 0;
            item.AgencyName = item.AgencyId.HasValue
                ? agencies.FirstOrDefault(a => a.Id == item.AgencyId.Value)?.Name ?? string.Empty
                : string.Empty;
        }
    }

    public async Task<ChatChannelItem?> GetByIdAsync(int id)
    {
        var entity = await _channelRepository.Query().FirstOrDefaultAsync(c => c.Id == id);
        if (entity == null)
            return null;

        var item = ToItem(entity);
        await FillOrganizationAsync(new[] { item });
        return item;
    }

    public ZaloAuthorizationLink GetZaloAuthorizationLink()
    {
        return _zaloApiService.BuildAuthorizationLink(BuildState());
    }

    public async Task<BaseResult> HandleZaloCallbackAsync(string code, string oaId, string state)
    {
        if (!IsValidState(state))
        {
            _logger.LogWarning("Từ chối callback cấp quyền Zalo: tham số state không hợp lệ hoặc đã hết hạn");
            return Failed("Yêu cầu cấp quyền không hợp lệ hoặc đã hết hạn. Hãy bấm \"Kết nối\" lại từ trang quản lý kênh.");
        }

        if (string.IsNullOrWhiteSpace(code))
            return Failed("Zalo không trả về mã cấp quyền (code).");

        var token = await _zaloApiService.ExchangeCodeAsync(code);
        if (!token.Success || string.IsNullOrEmpty(token.AccessToken))
            return Failed(token.Error ?? "Đổi mã cấp quyền lấy token thất bại.");

        // oa_id trên query string chỉ là giá trị dự kiến, KHÔNG phải thứ Zalo xác nhận. Muốn biết token thật sự
        // thuộc OA nào thì phải gọi API bằng chính token đó; chỉ khi không lấy được mới dùng oa_id trên query.
        var oaInfo = await _zaloApiService.GetOaInfoAsync(token.AccessToken);
        // The OA id from the token wins. The query value is used only when the OA lookup returned
        // nothing, and in that case only a new channel may be created (see below).
        var externalChannelId = oaInfo?.OaId ?? oaId;
        if (string.IsNullOrWhiteSpace(externalChannelId))
            return Failed("Không xác định được Official Account vừa cấp quyền. Kiểm tra ứng dụng đã xin nhóm quyền quản lý thông tin OA chưa.");

        if (oaInfo != null && !string.IsNullOrWhiteSpace(oaId) && oaInfo.OaId != oaId)
            _logger.LogWarning("oa_id trên callback ({OaIdTrenQuery}) khác OA mà token thuộc về ({OaIdThat}) — dùng giá trị lấy từ token", oaId, oaInfo.OaId);

        var channel = await FindChannelAsync(SocialPlatform.Zalo, externalChannelId);
        var isNewChannel = channel == null;

        // KHÔNG được ghi đè kênh đã có khi KHÔNG xác minh được OA: token vừa nhận có thể thuộc một OA khác,
        // ghi đè sẽ phá token đang hoạt động của kênh hiện có.
        if (!isNewChannel && oaInfo == null)
        {
            _logger.LogWarning("Từ chối cập nhật kênh {ChannelId}: không xác minh được OA bằng access token vừa nhận", channel!.Id);
            return Failed("Không xác minh được Official Account bằng token vừa nhận nên không cập nhật kênh đang có. " +
                          "Kiểm tra ứng dụng đã được OA cấp nhóm \"Quyền quản lý thông tin OA\" chưa rồi cấp quyền lại.");
        }

        if (channel == null)
        {
            channel = new ChatChannel
            {
                Platform = SocialPlatform.Zalo,
                ExternalChannelId = Truncate(externalChannelId, 64),
                IsActive = false, // Mặc định TẮT – quản trị viên phải bật tay.
                CreatedTime = DateTimeOffset.Now,
                CreatedByUserName = "oauth-zalo"
            };
        }

        // When the OA lookup fails or returns no name, the stored name is kept. A brand-new
        // channel then gets the fallback name below.
        channel.Name = Truncate(oaInfo?.Name, 255) is { Length: > 0 } newName ? newName : channel.Name;
        if (string.IsNullOrEmpty(channel.Name))
            channel.Name = $"Zalo OA {externalChannelId}";
        // Truncate returns null for null input, so the ?? keeps the existing avatar when Zalo
        // gives none.
        channel.AvatarUrl = Truncate(oaInfo?.AvatarUrl, 500) ?? channel.AvatarUrl;

        // Token KHÔNG lưu thô trong DB.
        if (!TryProtect(token.AccessToken, out var accessTokenEnc))
            return Failed(SecretKeyMissingMessage);
        channel.AccessTokenEnc = accessTokenEnc;
        // Zalo may omit the refresh token. The stored one is kept in that case rather than
        // cleared.
        channel.RefreshTokenEnc = string.IsNullOrEmpty(token.RefreshToken)
            ? channel.RefreshTokenEnc
            : _secretProtector.Protect(token.RefreshToken);
        channel.TokenExpiredAt = token.ExpiredAt;
        channel.AuthorizedAt = DateTimeOffset.Now;
        // This is a fresh authorization, so any earlier refresh time no longer describes the
        // current token.
        channel.LastRefreshedAt = null;
        channel.UpdatedTime = DateTimeOffset.Now;
        channel.UpdatedByUserName = "oauth-zalo";

        if (isNewChannel)
        {
            await _channelRepository.InsertAsync(channel);
            _logger.LogInformation("Đã tạo kênh Zalo {ExternalChannelId} từ luồng cấp quyền", externalChannelId);
            return new BaseResult
            {
                Message = $"Đã kết nối Official Account \"{channel.Name}\". Kênh đang TẮT — bật ở trang quản lý kênh để bắt đầu nhận tin."
            };
        }

        await _channelRepository.UpdateAsync(channel);
        _logger.LogInformation("Đã cập nhật token cho kênh Zalo {ChannelId}", channel.Id);
        return new BaseResult { Message = $"Đã cấp quyền lại cho Official Account \"{channel.Name}\"." };
    }

    public FacebookAuthorizationLink GetFacebookAuthorizationLink(int userId)
    {
        // State gửi cho Facebook mang mã người dùng đã ký; ghi vào sổ đã phát hành để callback đối chiếu.
        var state = BuildUserBoundState(userId);
        var link = _facebookApiService.BuildAuthorizationLink(state);
        if (link.Success)
            _memoryCache.Set(IssuedStateCachePrefix + state, userId, new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = IssuedStateTimeToLive
            });
        return link;
    }

    public async Task<BaseResult> HandleFacebookCallbackAsync(string code, string state)
    {
        // Callback Facebook xảy ra ở TRÌNH DUYỆT nên KHÔNG có JWT — phải dựa hoàn toàn vào state. Chữ ký chỉ chứng
        // minh state do mình cấp, nên còn phải tra sổ đã phát hành: state phải chưa dùng và chưa quá hạn.
        if (!TryReadUserBoundState(state, out var userId))
            return Failed("Tham số state không hợp lệ hoặc đã quá hạn. Hãy bấm \"Đăng nhập bằng Facebook\" lại từ trang quản lý kênh.");

        var issuedKey = IssuedStateCachePrefix + state;
        // This entry expires after 15 minutes, which is shorter than the 30-minute signature
        // lifetime. For Facebook, the 15-minute limit is the one that actually applies.
        if (!_memoryCache.TryGetValue(issuedKey, out int issuedFor))
        {
            _logger.LogWarning("Callback Facebook mang state ký đúng nhưng không có trong sổ đã phát hành (đã dùng rồi, quá hạn, hoặc máy chủ vừa khởi động lại)");
            return Failed("Lượt cấp quyền này đã dùng rồi hoặc đã quá hạn. Hãy bấm \"Đăng nhập bằng Facebook\" lại từ trang quản lý kênh.");
        }

        // Phiếu chỉ dùng được một lần — không thì phát lại chính URL này là dùng lại được lượt cấp quyền.
        _memoryCache.Remove(issuedKey);

        if (issuedFor != userId)
        {
            _logger.LogWarning("Mã người dùng trong state ({TrongState}) lệch với sổ đã phát hành ({TrongSo})", userId, issuedFor);
            return Failed("Tham số state không hợp lệ.");
        }

        var token = await _facebookApiService.ExchangeCodeAsync(code);
        if (!token.Success || string.IsNullOrEmpty(token.AccessToken))
            return Failed(token.Error ?? "Không đổi được mã cấp quyền lấy token.");

        var longLived = await _facebookApiService.ExchangeLongLivedUserTokenAsync(token.AccessToken);
        if (!longLived.Success || string.IsNullOrEmpty(longLived.AccessToken))
            return Failed(longLived.Error ?? "Không đổi được token dài hạn.");

        // Không lưu DB: user access token chưa gắn với kênh nào. Giữ tạm theo state, hết hạn sau 10 phút.
        _memoryCache.Set(PendingTokenCachePrefix + state, new PendingFacebookToken(longLived.AccessToken, userId),
            new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = PendingTokenTimeToLive });

        _logger.LogInformation("Người dùng {UserId} đã cấp quyền Facebook xong, đang chờ chọn Page", userId);
        return new BaseResult { Message = "Đã cấp quyền xong. Quay lại trang quản lý kênh để chọn Page cần kết nối." };
    }

    public async Task<FacebookPageLookupResult> ListFacebookPagesAsync(string? userAccessToken, string? state, int userId)
    {
        var (pages, error) = await ResolvePagesAsync(userAccessToken, state, userId);
        if (pages == null)
            return new FacebookPageLookupResult { Success = false, Message = error };

        // Đánh dấu Page nào trong danh sách đã có sẵn kênh, để giao diện chọn hiện "Cập nhật" thay vì "Kết nối".
        var connectedIds = await _channelRepository.Query()
            .Where(c => c.Platform == SocialPlatform.Facebook)
            .Select(c => c.ExternalChannelId)
            .ToListAsync();

        return new FacebookPageLookupResult
        {
            Success = true,
            Pages = pages.Select(p => new FacebookPageItem
            {
                Id = p.Id,
                Name = p.Name,
                AvatarUrl = p.AvatarUrl,
                IsConnected = connectedIds.Contains(p.Id)
            }).ToList()
        };
    }

    public async Task<BaseResult> ConnectFacebookPageAsync(string? userAccessToken, string? state, string pageId, int userId, string? userName)
    {
        if (string.IsNullOrWhiteSpace(pageId))
            return Failed("Chưa chọn Page nào để kết nối.");

        var (pages, resolveError) = await ResolvePagesAsync(userAccessToken, state, userId);
        if (pages == null)
            return Failed(resolveError ?? "Không lấy được danh sách Page.");

        // Page ids are numeric strings, so ordinal comparison is exact.
        var page = pages.FirstOrDefault(p => string.Equals(p.Id, pageId, StringComparison.Ordinal));
        if (page == null)
            return Failed("Tài khoản Facebook vừa cấp quyền không quản lý Page này. Chọn lại Page trong danh sách.");

        // Page access token là thứ gửi được tin; thiếu token nghĩa là token người dùng xin thiếu quyền.
        if (string.IsNullOrEmpty(page.AccessToken))
            return Failed($"Facebook không cấp Page access token cho \"{page.Name}\". Kiểm tra token đã xin đủ quyền pages_show_list, pages_messaging, pages_manage_metadata và business_management chưa.");

        // The page must appear in the list fetched with this user's token. This ensures the user
        // actually manages the page before its token is stored.
        var channel = await FindChannelAsync(SocialPlatform.Facebook, page.Id);
        var isNewChannel = channel == null;

        if (channel == null)
        {
            channel = new ChatChannel
            {
                Platform = SocialPlatform.Facebook,
                ExternalChannelId = Truncate(page.Id, 64),
                IsActive = false, // Mặc định TẮT – quản trị viên phải bật tay.
                CreatedTime = DateTimeOffset.Now,
                CreatedByUserName = userName
            };
        }

        // The name is always overwritten on reconnect. It falls back to the page id when Facebook
        // gives no name.
        channel.Name = Truncate(page.Name, 255) is { Length: > 0 } newName ? newName : $"Facebook Page {page.Id}";
        // Unlike the Zalo path, an avatar URL over 500 characters is dropped rather than cut,
        // because a truncated URL would not load.
        channel.AvatarUrl = string.IsNullOrEmpty(page.AvatarUrl) || page.AvatarUrl.Length > 500
            ? null
            : page.AvatarUrl;

        // Token KHÔNG lưu thô trong DB.
        if (!TryProtect(page.AccessToken, out var accessTokenEnc))
            return Failed(SecretKeyMissingMessage);
        channel.AccessTokenEnc = accessTokenEnc;
        channel.RefreshTokenEnc = null; // Page access token không có refresh token
        channel.TokenExpiredAt = null;  // Có thể không hết hạn (thường đi theo hạn của user token cấp)
        channel.AuthorizedAt = DateTimeOffset.Now;
        channel.LastRefreshedAt = null;
        channel.UpdateCommonInt(userId, userName);

        if (isNewChannel)
        {
            await _channelRepository.InsertAsync(channel);
            _logger.LogInformation("Đã tạo kênh Facebook cho Page {PageId}", page.Id);
        }
        else
        {
            await _channelRepository.UpdateAsync(channel);
            _logger.LogInformation("Đã cập nhật token cho kênh Facebook {ChannelId}", channel.Id);
        }

        var baseMessage = isNewChannel
            ? $"Đã kết nối Page \"{channel.Name}\". Kênh đang TẮT — bật ở trang quản lý kênh để bắt đầu nhận tin."
            : $"Đã cập nhật kết nối cho Page \"{channel.Name}\".";

        // Kết nối Page chưa đủ: Meta chỉ đẩy webhook về những Page ĐÃ ĐĂNG KÝ với app.
        var subscribe = await _facebookApiService.SubscribePageAsync(page.AccessToken, page.Id);
        // The channel is already saved at this point. A webhook failure is reported in the message
        // but is not returned through Failed, so the caller still sees the connection as made.
        if (!subscribe.Success)
        {
            _logger.LogWarning("Kênh Facebook {PageId} đã lưu nhưng đăng ký webhook thất bại: {LyDo}", page.Id, subscribe.Error);
            return new BaseResult
            {
                Message = $"{baseMessage} NHƯNG chưa đăng ký được webhook: {subscribe.Error} " +
                          "Bấm \"Đăng ký webhook\" ở trang quản lý kênh — thiếu bước này kênh sẽ không nhận được tin nào."
            };
        }

        return new BaseResult { Message = $"{baseMessage} Webhook đã đăng ký với Page." };
    }

    public async Task<BaseResult> ResubscribeFacebookPageAsync(int channelId)
    {
        var channel = await _channelRepository.Query().FirstOrDefaultAsync(c => c.Id == channelId);
        if (channel == null)
            return Failed("Không tìm thấy kênh.");

        if (channel.Platform != SocialPlatform.Facebook)
            return Failed("Chỉ kênh Facebook mới cần đăng ký webhook theo từng Page.");

        if (string.IsNullOrEmpty(channel.AccessTokenEnc))
            return Failed("Kênh chưa có Page access token — kết nối lại Page trước.");

        // Unlike RefreshOneAsync, the decrypted value is not checked for empty here. The Facebook
        // call reports any problem.
        var pageToken = _secretProtector.Unprotect(channel.AccessTokenEnc);
        var result = await _facebookApiService.SubscribePageAsync(pageToken, channel.ExternalChannelId);

        if (!result.Success)
            return Failed($"Không đăng ký được webhook cho Page \"{channel.Name}\": {result.Error}");

        _logger.LogInformation("Đã đăng ký lại webhook cho kênh Facebook {ChannelId}", channel.Id);
        return new BaseResult { Message = $"Đã đăng ký webhook cho Page \"{channel.Name}\"." };
    }

    /// <summary>
    /// Quy ra user access token để gọi API liệt kê Page.
    ///
    /// Hai cách lấy: từ phiên cấp quyền giữ theo state (ưu tiên) hoặc từ user access token người dùng dán vào,
    /// khi đó token được đổi sang token dài hạn.
    /// </summary>
    private async Task<(string Token, string ErrorMessage)> ResolveUserTokenAsync(string? userAccessToken, string? state, int userId)
    {
        // When a state is given, a pasted token is ignored even if present.
        if (!string.IsNullOrWhiteSpace(state))
        {
            // The pending token is keyed by the state. The same state string from the callback
            // must therefore be sent back when listing pages and when connecting.
            if (!_memoryCache.TryGetValue(PendingTokenCachePrefix + state, out PendingFacebookToken? pending) || pending == null)
                return (null!, "Phiên cấp quyền Facebook đã hết hạn (hoặc máy chủ vừa khởi động lại). Bấm \"Đăng nhập bằng Facebook\" để cấp quyền lại.");

            // The token is bound to the user who started the flow, so another signed-in user
            // cannot use it even if they know the state.
            if (pending.UserId != userId)
            {
                _logger.LogWarning("Người dùng {UserId} cố dùng phiên cấp quyền Facebook của người dùng {OwnerId}", userId, pending.UserId);
                return (null!, "Phiên cấp quyền này thuộc về tài khoản khác. Bấm \"Đăng nhập bằng Facebook\" bằng chính tài khoản của bạn.");
            }

            return (pending.AccessToken, null!);
        }

        if (string.IsNullOrWhiteSpace(userAccessToken))
            return (null!, "Chưa đăng nhập Facebook và cũng chưa dán user access token.");

        // Token dán vào có thể là token ngắn hạn, nên đổi sang dài hạn trước để Page token lấy ra không hết hạn theo.
        var longLived = await _facebookApiService.ExchangeLongLivedUserTokenAsync(userAccessToken);
        if (!longLived.Success || string.IsNullOrEmpty(longLived.AccessToken))
            return (null!, longLived.Error ?? "Không đổi được token dài hạn.");

        return (longLived.AccessToken, null!);
    }

    private async Task<(List<FacebookPage> Pages, string ErrorMessage)> ResolvePagesAsync(string? userAccessToken, string? state, int userId)
    {
        var (token, tokenError) = await ResolveUserTokenAsync(userAccessToken, state, userId);
        if (token == null)
            return (null!, tokenError);

        var result = await _facebookApiService.GetManagedPagesAsync(token);
        if (!result.Success)
            return (null!, result.Error ?? "Không lấy được danh sách Page.");

        // Danh sách rỗng KHÔNG nhất thiết là tài khoản không có Page: Page trong Business Portfolio chỉ hiện
        // khi token có business_management.
        if (result.Pages.Count == 0)
            return (null!, "Không thấy Page nào. Kiểm tra token đã xin đủ pages_show_list và business_management chưa — Page nằm trong Business Portfolio CHỈ hiện khi token có business_management, mà doanh nghiệp thật hầu như luôn để Page ở đó.");

        return (result.Pages, null!);
    }

    public async Task<BaseResult> SetActiveAsync(int id, bool isActive, int userId, string? userName)
    {
        var channel = await _channelRepository.Query().FirstOrDefaultAsync(c => c.Id == id);
        if (channel == null)
            return Failed("Không tìm thấy kênh.");

        // Only enabling requires a token. Disabling is always allowed, including for channels that
        // were never authorized.
        if (isActive && string.IsNullOrEmpty(channel.AccessTokenEnc))
            return Failed("Kênh chưa được cấp quyền nên chưa bật được. Bấm \"Kết nối\" để cấp quyền trước.");

        channel.IsActive = isActive;
        channel.UpdateCommonInt(userId, userName);
        await _channelRepository.UpdateAsync(channel);

        return new BaseResult { Message = isActive ? "Đã bật kênh." : "Đã tắt kênh." };
    }

    public async Task<BaseResult> DeleteAsync(int id, int userId, string? userName)
    {
        var channel = await _channelRepository.Query().FirstOrDefaultAsync(c => c.Id == id);
        if (channel == null)
            return Failed("Không tìm thấy kênh.");

        // The audit fields are set before deleting, so whoever performed the delete is recorded on
        // the entity being removed.
        channel.UpdateCommonInt(userId, userName);
        await _channelRepository.DeleteAsync(channel);

        return new BaseResult { Message = "Đã xoá kênh." };
    }

    /// <summary>
    /// Quét mọi kênh Zalo sắp (hoặc đã) hết hạn và làm mới từng kênh.
    ///
    /// <b>Một kênh lỗi không được phép làm trôi kênh khác</b>: kênh lỗi chỉ được đếm vào số thất bại.
    /// </summary>
    public async Task<ChatTokenRefreshReport> RefreshExpiringTokensAsync(TimeSpan remainingThreshold, CancellationToken cancellationToken = default)
    {
        // For example, with a threshold of 1 day, a run at 10:00 picks every token expiring before
        // 10:00 tomorrow. Tokens that already expired are included too.
        var deadline = DateTimeOffset.Now.Add(remainingThreshold);

        // Lấy LUÔN cả kênh đã quá hạn.
        var channels = await _channelRepository.Query()
            .Where(c => c.Platform == SocialPlatform.Zalo
                     && c.RefreshTokenEnc != null
                     && c.RefreshTokenEnc != string.Empty
                     // Chỉ kênh Zalo có refresh token; Page access token của Facebook không làm mới theo cách này.
                     && c.TokenExpiredAt != null
                     // Phải biết hạn mới so được với mốc làm mới.
                     && c.TokenExpiredAt <= deadline)
            .OrderBy(c => c.Id)
            .ToListAsync(cancellationToken);

        var report = new ChatTokenRefreshReport { Considered = channels.Count };

        foreach (var channel in channels)
        {
            // Cancellation stops between channels, never in the middle of one. Channels not
            // reached are counted in neither Refreshed nor Failed, so Considered can exceed their
            // sum.
            if (cancellationToken.IsCancellationRequested)
                break;

            // RefreshOneAsync returns false instead of throwing on save failure. One failing
            // channel therefore does not stop the loop.
            var refreshed = await RefreshOneAsync(channel, cancellationToken);
            if (refreshed)
                report.Refreshed++;
            else
                report.Failed++;
        }

        return report;
    }

    /// <summary>
    /// Đổi token của một kênh.
    ///
    /// <b>Thứ tự xử lý:</b> gọi Zalo TRƯỚC, chỉ lưu SAU, và bắt lỗi ở bước lưu. Nếu lưu thất bại thì giao dịch
    /// được huỷ và các trường trên entity được khôi phục về giá trị cũ.
    /// </summary>
    private async Task<bool> RefreshOneAsync(ChatChannel channel, CancellationToken cancellationToken)
    {
        // An empty result counts as undecryptable, and the channel is reported as failed without
        // calling Zalo.
        var refreshToken = _secretProtector.Unprotect(channel.RefreshTokenEnc);
        if (string.IsNullOrEmpty(refreshToken))
        {
            // Không giải mã được – coi như token hỏng, kênh phải được cấp quyền lại.
            _logger.LogWarning("Không giải mã được refresh token của kênh {ChannelId} — kênh này phải cấp quyền lại", channel.Id);
            return false;
        }

        var result = await _zaloApiService.RefreshAccessTokenAsync(refreshToken, cancellationToken);
        if (!result.Success || string.IsNullOrEmpty(result.AccessToken))
        {
            // Zalo chỉ vô hiệu hoá cặp cũ sau khi cấp cặp mới thành công, nên cặp cũ vẫn còn dùng được.
            _logger.LogWarning("Làm mới token kênh {ChannelId} thất bại: {Loi}", channel.Id, result.Error);
            return false;
        }

        // Giữ nguyên trạng thái cặp token CŨ trong bộ nhớ, để khôi phục nếu việc lưu token mới thất bại.
        var previousAccessToken = channel.AccessTokenEnc;
        var previousRefreshToken = channel.RefreshTokenEnc;
        var previousExpiredAt = channel.TokenExpiredAt;
        var previousRefreshedAt = channel.LastRefreshedAt;
        var previousUpdatedTime = channel.UpdatedTime;
        var previousUpdatedBy = channel.UpdatedByUserName;

        // The Zalo call happens before this point, so a rollback cannot undo the token change on
        // Zalo's side. Only the database write and the in-memory fields are restored.
        using var transaction = _channelRepository.BeginTransaction();
        try
        {
            channel.AccessTokenEnc = _secretProtector.Protect(result.AccessToken);

            // Không có refresh_token mới thì giữ cái cũ.
            if (!string.IsNullOrEmpty(result.RefreshToken))
                channel.RefreshTokenEnc = _secretProtector.Protect(result.RefreshToken);

            channel.TokenExpiredAt = result.ExpiredAt;
            channel.LastRefreshedAt = DateTimeOffset.Now;

            channel.UpdatedTime = DateTimeOffset.Now;
            channel.UpdatedByUserName = "job-refresh-token";

            await _channelRepository.UpdateAsync(channel);
            transaction.Commit();

            _logger.LogInformation("Đã làm mới token kênh {ChannelId}, hạn mới {ExpiredAt}", channel.Id, channel.TokenExpiredAt);
            return true;
        }
        catch (Exception ex)
        {
            transaction.Rollback();

            // Khôi phục các trường đã đổi trên đối tượng trong bộ nhớ.
            channel.AccessTokenEnc = previousAccessToken;
            channel.RefreshTokenEnc = previousRefreshToken;
            channel.TokenExpiredAt = previousExpiredAt;
            channel.LastRefreshedAt = previousRefreshedAt;
            channel.UpdatedTime = previousUpdatedTime;
            channel.UpdatedByUserName = previousUpdatedBy;

            // Token mới đã được cấp nhưng KHÔNG lưu được: cặp cũ đã bị vô hiệu hoá, cần cấp quyền lại thủ công.
            _logger.LogError(ex,
                "Đã nhận cặp token mới cho kênh {ChannelId} nhưng KHÔNG lưu được. " +
                "Cặp cũ đã bị Zalo vô hiệu hoá, kênh này phải được cấp quyền lại thủ công.",
                channel.Id);
            return false;
        }
    }

    /// <summary>Mã hoá token; trả về false nếu chưa cấu hình khoá bí mật (giá trị vẫn ở dạng thô).</summary>
    private bool TryProtect(string plain, out string protectedValue)
    {
        protectedValue = _secretProtector.Protect(plain);
        // Protect can return the input unchanged when no key is configured. Checking the output is
        // how a plaintext value is detected before it reaches the database.
        if (_secretProtector.IsProtected(protectedValue))
            return true;

        _logger.LogError("Security:SecretKey chưa cấu hình — từ chối lưu token của kênh ở dạng thô");
        return false;
    }

    /// <summary>
    /// Tìm kênh đã lưu theo platform và mã kênh phía platform; nếu có nhiều kênh trùng thì lấy kênh có Id lớn nhất.
    /// </summary>
    private async Task<ChatChannel?> FindChannelAsync(SocialPlatform platform, string externalChannelId)
    {
        // If duplicates exist, the newest row is updated and the older ones are left untouched.
        return await _channelRepository.Query()
            .Where(c => c.Platform == platform && c.ExternalChannelId == externalChannelId)
            .OrderByDescending(c => c.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// The Zalo state carries no user id. Unlike Facebook, it is checked only by signature and age,
    /// not against an issued-state record.
    /// </summary>
    private string BuildState()
    {
        // Chữ ký HMAC để xác nhận callback về đúng là do chính hệ thống phát ra, chứ không phải do người thứ ba giả mạo.
        var nonce = $"{DateTimeOffset.Now.ToUnixTimeSeconds()}.{Guid.NewGuid():N}";
        return $"{nonce}.{Sign(nonce)}";
    }

    private bool IsValidState(string? state)
    {
        return TryValidateState(state, out _);
    }

    /// <summary>
    /// State gồm 3 vế ngăn bởi dấu chấm: thời điểm phát, nonce và chữ ký HMAC của hai vế đầu.
    /// Chuỗi đến từ URL nên chỉ được tin sau khi kiểm chữ ký và hạn dùng.
    /// </summary>
    private bool TryValidateState(string? state, out string nonce)
    {
        nonce = string.Empty;
        if (string.IsNullOrWhiteSpace(state))
            return false;

        var parts = state.Split('.');
        // BuildState and BuildUserBoundState both produce exactly three dot-separated parts. Any
        // other count cannot be one of our states.
        if (parts.Length != 3)
            return false;

        var payload = $"{parts[0]}.{parts[1]}";
        var expected = Sign(payload);

        // So sánh trong thời gian cố định, để người thứ ba không dò được chữ ký từng phần một.
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(parts[2])))
            return false;

        // Thời điểm phát nằm trong phần được ký nên không giả được.
        if (!long.TryParse(parts[0], out var issuedAt))
            return false;

        var age = DateTimeOffset.Now - DateTimeOffset.FromUnixTimeSeconds(issuedAt);
        // The signature is valid for at most 30 minutes after issue, and up to 5 minutes "in the
        // future" to tolerate clock skew between servers. For example, a state issued at 10:00 is
        // accepted until 10:30, and one stamped 10:04 is still accepted at 10:00.
        if (age > StateTimeToLive || age < -TimeSpan.FromMinutes(5))
            return false;

        nonce = parts[1];
        return true;
    }

    /// <summary>
    /// State gửi cho Facebook mang <b>MÃ NGƯỜI DÙNG ĐÃ KÝ VÀO</b> thay vì chỉ một chuỗi ngẫu nhiên, vì callback
    /// Facebook đi qua trình duyệt nên không có cách nào khác để biết người dùng đã khởi xướng.
    /// </summary>
    private string BuildUserBoundState(int userId)
    {
        // The user id goes into the signed middle part, so it cannot be changed without breaking
        // the signature. Neither an int nor a GUID in "N" format contains '.', so the state always
        // splits into exactly three parts.
        var nonce = $"{DateTimeOffset.Now.ToUnixTimeSeconds()}.{userId}-{Guid.NewGuid():N}";
        return $"{nonce}.{Sign(nonce)}";
    }

    private bool TryReadUserBoundState(string? state, out int userId)
    {
        userId = 0;
        if (!TryValidateState(state, out var nonce))
            return false;

        var separator = nonce.IndexOf('-');
        // The nonce looks like "42-<guid>". A GUID in "N" format has no hyphen, so the first '-'
        // always ends the user id. Requiring separator > 0 and userId > 0 rejects an empty or
        // negative id, such as "-5-…", whose separator sits at index 0.
        return separator > 0 && int.TryParse(nonce[..separator], out userId) && userId > 0;
    }

    private string Sign(string payload)
    {
        // A configured secret takes precedence. Changing either source invalidates every state
        // issued before the change.
        var secret = _configuration[StateSecretConfigKey];
        if (string.IsNullOrEmpty(secret))
            secret = _configuration.GetConnectionString("LadaConnection");

        if (string.IsNullOrEmpty(secret))
            throw new InvalidOperationException("Chưa cấu hình SocialChat:OAuthStateSecret và cũng không đọc được chuỗi kết nối, nên không ký được tham số state của luồng cấp quyền.");

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        // The output is 64 uppercase hex characters (32 bytes). Changing the encoding or case
        // invalidates every state already in flight.
        return Convert.ToHexString(hash);
    }

    private const string SecretKeyMissingMessage =
        "Máy chủ chưa cấu hình Security:SecretKey nên không mã hoá được token — từ chối lưu kênh. " +
        "Điền khoá vào appsettings rồi kết nối lại.";

    private static ChatChannelItem ToItem(ChatChannel entity)
    {
        return new ChatChannelItem
        {
            Id = entity.Id,
            Platform = entity.Platform,
            PlatformStr = entity.Platform switch
            {
                SocialPlatform.Zalo => "Zalo OA",
                SocialPlatform.Facebook => "Facebook Messenger",
                _ => entity.Platform.ToString()
            },
            ExternalChannelId = entity.ExternalChannelId,
            Name = entity.Name,
            AvatarUrl = entity.AvatarUrl,

            // Chỉ gửi CỜ có/không, KHÔNG gửi giá trị token.
            HasAccessToken = !string.IsNullOrEmpty(entity.AccessTokenEnc),
            HasRefreshToken = !string.IsNullOrEmpty(entity.RefreshTokenEnc),
            TokenExpiredAt = entity.TokenExpiredAt,
            IsTokenExpired = entity.TokenExpiredAt.HasValue && entity.TokenExpiredAt.Value <= DateTimeOffset.Now,
            AuthorizedAt = entity.AuthorizedAt,
            LastRefreshedAt = entity.LastRefreshedAt,

            IsActive = entity.IsActive,
            AgencyId = entity.AgencyId,
            AssignmentMode = entity.AssignmentMode,
            AssignmentModeStr = EnumHelper.GetDescription(entity.AssignmentMode)
        };
    }

    private static BaseResult Failed(string message)
    {
        return new BaseResult { Result = Result.Failed, Message = message };
    }

    private static string Truncate(string? value, int maxLength)
    {
        // Null and empty input are returned as they are. Callers rely on that through "is {
        // Length: > 0 }" and "??".
        if (string.IsNullOrEmpty(value))
            return value!;
        return value.Length > maxLength ? value[..maxLength] : value;
    }
}
