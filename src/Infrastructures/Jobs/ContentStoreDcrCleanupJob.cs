using System.Text.Json;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Dọn dẹp client đăng ký động (DCR) cùng token/authorization đã hết hạn trong các bảng OpenIddict.
///
/// Quy tắc (xem DcrCleanupPolicy):
/// - Token/authorization hết hạn từ 14 ngày trở lên: xóa qua PruneAsync.
/// - Client DCR đăng ký từ 30 ngày trở lên VÀ không còn authorization/token nào: xóa.
/// Mỗi lượt chỉ xét tối đa <see cref="TranMoiLuot"/> client.
/// </summary>
public class ContentStoreDcrCleanupJob
{
    public const int GiuTokenNgay = 14;
    public const int GiuClientNgay = 30;
    public const int TranMoiLuot = 500;

    private static int _viTriTiepTheo;

    private readonly IOpenIddictApplicationManager _applications;
    private readonly IOpenIddictAuthorizationManager _authorizations;
    private readonly IOpenIddictTokenManager _tokens;
    private readonly ILogger<ContentStoreDcrCleanupJob> _logger;

    public ContentStoreDcrCleanupJob(
        IOpenIddictApplicationManager applications,
        IOpenIddictAuthorizationManager authorizations,
        IOpenIddictTokenManager tokens,
        ILogger<ContentStoreDcrCleanupJob> logger)
    {
        _applications = applications;
        _authorizations = authorizations;
        _tokens = tokens;
        _logger = logger;
    }

    public async Task Execute()
    {
        try
        {
            var now = DateTimeOffset.Now;
            // Tokens and authorizations that expired 14 or more days ago are pruned; a client must
            // have been registered at least 30 days ago to be removed.
            var mocToken = now.AddDays(-GiuTokenNgay);
            var mocClient = now.AddDays(-GiuClientNgay);

            // Token/authorization hết hạn thì xóa theo mốc — số lượng dọn được do OpenIddict báo về.
            var soToken = await _tokens.PruneAsync(mocToken);
            var soAuth = await _authorizations.PruneAsync(mocToken);

            // Sau đó mới xóa các client DCR đã cũ VÀ không còn authorization/token nào.
            int daXoa = 0;
            int daXet = 0;
            // Up to 500 applications are examined in each run, continuing from where the previous
            // run stopped, so a large table is worked through across several runs.
            var batDau = _viTriTiepTheo;
            await foreach (var app in _applications.ListAsync(count: TranMoiLuot, offset: batDau))
            {
                daXet++;

                var thuocTinh = await _applications.GetPropertiesAsync(app);
                var taoLuc = DcrCleanupPolicy.DocNgayTaoDcr(thuocTinh);
                // Applications without a readable dcr created_at are skipped, which keeps clients
                // registered any other way out of this cleanup.
                if (taoLuc is null) continue;

                var id = await _applications.GetIdAsync(app);
                if (string.IsNullOrEmpty(id)) continue;

                // Chỉ đếm authorization/token còn lại — việc quyết định có xóa hay không nằm ở CoTheXoa.
                var conAuth = await Dem(_authorizations.FindByApplicationIdAsync(id));
                var conToken = await Dem(_tokens.FindByApplicationIdAsync(id));

                if (!DcrCleanupPolicy.CoTheXoa(taoLuc, conAuth, conToken, mocClient)) continue;

                // The client id is read before the delete so it can still be logged afterwards.
                var clientId = await _applications.GetClientIdAsync(app);

                await _applications.DeleteAsync(app);
                daXoa++;

                _logger.LogInformation(
                    "Dọn client DCR {ClientId} (đăng ký {TaoLuc:yyyy-MM-dd}, không còn authorization/token nào)",
                    clientId, taoLuc);
            }

            _viTriTiepTheo = daXet < TranMoiLuot ? 0 : batDau + daXet - daXoa;

            // A run that removed nothing logs only at debug level.
            if (soToken == 0 && soAuth == 0 && daXoa == 0)
            {
                _logger.LogDebug("ContentStoreDcrCleanupJob: không có gì để dọn ({DaXet} client đã xét)", daXet);
                return;
            }

            _logger.LogInformation(
                "ContentStoreDcrCleanupJob: dọn {SoToken} token, {SoAuth} authorization, {DaXoa}/{DaXet} client DCR",
                soToken, soAuth, daXoa, daXet);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ContentStoreDcrCleanupJob: lỗi khi dọn client DCR");
            throw;
        }
    }

    /// <summary>
    /// Fully enumerates the sequence only to count its items.
    /// </summary>
    private static async ValueTask<int> Dem(IAsyncEnumerable<object> nguon)
    {
        int n = 0;
        await foreach (var _ in nguon) n++;
        return n;
    }
}

/// <summary>
/// Logic thuần cho job trên: đọc ngày đăng ký của client DCR và quyết định client nào được xóa.
/// </summary>
public static class DcrCleanupPolicy
{
    /// <summary>
    /// Key thuộc tính chứa thông tin đăng ký động của client.
    /// </summary>
    public const string ThuocTinhDcr = "dcr";

    /// <summary>
    /// Đọc <c>created_at</c> trong thuộc tính <c>dcr</c> của client — chấp nhận dạng chuỗi ngày giờ
    /// lẫn dạng số giây Unix; trả về null nếu không đọc được.
    /// </summary>
    public static DateTimeOffset? DocNgayTaoDcr(IReadOnlyDictionary<string, JsonElement>? thuocTinh)
    {
        if (thuocTinh is null) return null;
        if (!thuocTinh.TryGetValue(ThuocTinhDcr, out var dcr)) return null;
        if (dcr.ValueKind != JsonValueKind.Object) return null;
        if (!dcr.TryGetProperty("created_at", out var ngay)) return null;

        switch (ngay.ValueKind)
        {
            // A string must parse as a date and time, otherwise the value is null. A number is
            // read as Unix seconds, so 86400 becomes 1970-01-02 UTC. Any other JSON kind gives
            // null.
            case JsonValueKind.String when ngay.TryGetDateTimeOffset(out var chuoi):
                return chuoi;
            case JsonValueKind.Number when ngay.TryGetInt64(out var giay):
                return DateTimeOffset.FromUnixTimeSeconds(giay);
            default:
                return null;
        }
    }

    /// <summary>
    /// Client DCR đăng ký trước mốc và không còn authorization/token nào thì được xóa.
    /// </summary>
    public static bool CoTheXoa(
        DateTimeOffset? ngayTaoDcr, int soAuthorization, int soToken, DateTimeOffset moc) =>
        ngayTaoDcr is not null && ngayTaoDcr.Value < moc && soAuthorization == 0 && soToken == 0;
}
