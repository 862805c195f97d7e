/*
 * Sends a notification to every active device token of the given users, with one FCM request per
 * device. The service-account key file is read to build a signed JWT, which is exchanged for an
 * OAuth access token. That token is cached in the instance and shared by all sends until shortly
 * before it expires. Devices the service reports as unregistered are marked inactive and saved
 * together at the end, while other failures are only logged.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Lada.Framework.Infrastructures.Services.Notifications;

/// <summary>
/// Push through Firebase Cloud Messaging (HTTP v1), signed in with a service account. Settings:
/// PushNotification:Fcm:ProjectId, PushNotification:Fcm:ServiceAccountKeyPath (the account's JSON
/// key file) and PushNotification:Fcm:BaseUrl (default https://fcm.googleapis.com). Without a
/// project or key, sending is skipped.
/// </summary>
public class PushNotificationService : IPushNotificationService
{
    private const string Scope = "https://www.googleapis.com/auth/firebase.messaging";
    /// <summary>
    /// One HttpClient is shared by all instances and used both for sends and for token requests;
    /// each call times out after 30 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<PushNotificationService> _logger;
    /// <summary>
    /// Guards _accessToken and _accessTokenExpiry so that concurrent sends refresh the token only
    /// once.
    /// </summary>
    private readonly SemaphoreSlim _tokenLock = new(1, 1);
    private string? _accessToken;
    private DateTimeOffset _accessTokenExpiry;

    public PushNotificationService(IServiceScopeFactory scopeFactory, IConfiguration configuration, ILogger<PushNotificationService> logger)
    {
        _scopeFactory = scopeFactory;
        _configuration = configuration;
        _logger = logger;
    }

    public async Task SendToUsersAsync(List<int> userIds, string title, string content, Dictionary<string, string> data = null, CancellationToken cancellationToken = default)
    {
        // Null or empty user lists return before the configuration or the database is touched.
        if (userIds == null || userIds.Count == 0)
            return;

        var projectId = _configuration["PushNotification:Fcm:ProjectId"];
        var keyPath = _configuration["PushNotification:Fcm:ServiceAccountKeyPath"];
        // Missing settings or a missing key file skip the send with only a debug log, so an
        // unconfigured environment runs without error.
        if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(keyPath) || !File.Exists(keyPath))
        {
            _logger.LogDebug("Push: chưa cấu hình Firebase, bỏ qua {Count} người nhận", userIds.Count);
            return;
        }

        // A fresh scope gives this call its own DbContext. The device rows stay tracked, so
        // changing IsActive below is saved by SaveChangesAsync.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
        // Only active devices with a non-empty token are loaded; a user with several devices gets
        // one message on each.
        var devices = await db.DeviceTokens
            .Where(d => d.IsActive && userIds.Contains(d.UserId) && d.Token != null && d.Token != "")
            .ToListAsync(cancellationToken);
        if (devices.Count == 0)
            return;

        // The token is fetched once per call and only after the device check, so no token request
        // is made when there is nobody to send to.
        var accessToken = await GetAccessTokenAsync(keyPath, cancellationToken);
        // The base URL's trailing slash is trimmed so the path joins as
        // {base}/v1/projects/{projectId}/messages:send.
        var baseUrl = (_configuration["PushNotification:Fcm:BaseUrl"] ?? "https://fcm.googleapis.com").TrimEnd('/');
        var endpoint = $"{baseUrl}/v1/projects/{projectId}/messages:send";

        var stale = 0;
        foreach (var device in devices)
        {
            // Each message carries the title and body, empty when null, and the data map converted
            // by ToJson.
            var message = new JsonObject
            {
                ["message"] = new JsonObject
                {
                    ["token"] = device.Token,
                    ["notification"] = new JsonObject { ["title"] = title ?? string.Empty, ["body"] = content ?? string.Empty },
                    ["data"] = ToJson(data),
                }
            };

            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(message.ToJsonString(), Encoding.UTF8, "application/json")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            try
            {
                // Only HttpRequestException is caught here; any other exception, such as a
                // cancellation, leaves the loop and the method.
                using var response = await Http.SendAsync(request, cancellationToken);
                if (response.IsSuccessStatusCode)
                    continue;

                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                // 404 UNREGISTERED / 400 INVALID_ARGUMENT on the token: the device is gone.
                if (response.StatusCode == HttpStatusCode.NotFound || body.Contains("UNREGISTERED", StringComparison.Ordinal))
                {
                    // A 404 or a body naming UNREGISTERED deactivates the device so later sends
                    // skip it. The change is only counted here and saved after the loop.
                    device.IsActive = false;
                    stale++;
                }
                else
                {
                    _logger.LogWarning("Push tới thiết bị {DeviceId} thất bại: {Status} {Body}", device.Id, (int)response.StatusCode, body);
                }
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "Push tới thiết bị {DeviceId} thất bại", device.Id);
            }
        }

        // Saving happens once, and only when at least one device was deactivated.
        if (stale > 0)
            await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Builds the data object for the message. A null map gives an empty object and null values
    /// become empty strings, so every data value is a string.
    /// </summary>
    private static JsonObject ToJson(Dictionary<string, string>? data)
    {
        var json = new JsonObject();
        if (data != null)
            foreach (var (key, value) in data)
                json[key] = value ?? string.Empty;
        return json;
    }

    /// <summary>An OAuth access token of the service account, kept until a minute before it expires.</summary>
    private async Task<string> GetAccessTokenAsync(string keyPath, CancellationToken cancellationToken)
    {
        // The wait honours cancellation. The release in finally runs only after the wait
        // succeeded, because a throw from WaitAsync happens before the try.
        await _tokenLock.WaitAsync(cancellationToken);
        try
        {
            // The cached token is reused while the current time is before the stored expiry.
            if (_accessToken != null && DateTimeOffset.UtcNow < _accessTokenExpiry)
                return _accessToken;

            // The key file is read again on every refresh. client_email and private_key must be
            // present, and token_uri falls back to the default token endpoint.
            using var key = JsonDocument.Parse(await File.ReadAllTextAsync(keyPath, cancellationToken));
            var clientEmail = key.RootElement.GetProperty("client_email").GetString()!;
            var privateKey = key.RootElement.GetProperty("private_key").GetString()!;
            var tokenUri = key.RootElement.TryGetProperty("token_uri", out var uri) ? uri.GetString()! : "https://oauth2.googleapis.com/token";

            var now = DateTimeOffset.UtcNow;
            // The assertion is the base64url header and claims joined by dots and signed with
            // RS256. It asks for the messaging scope for one hour, with the token endpoint as
            // audience.
            var header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT" }));
            var claims = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new
            {
                iss = clientEmail,
                scope = Scope,
                aud = tokenUri,
                iat = now.ToUnixTimeSeconds(),
                exp = now.AddHours(1).ToUnixTimeSeconds(),
            }));
            using var rsa = RSA.Create();
            // The private key is imported from its PEM text.
            rsa.ImportFromPem(privateKey);
            var signature = rsa.SignData(Encoding.ASCII.GetBytes(header + "." + claims), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var assertion = header + "." + claims + "." + Base64Url(signature);

            // The JWT-bearer grant exchanges the assertion for an access token. A non-success
            // response throws out of the send through EnsureSuccessStatusCode.
            using var response = await Http.PostAsync(tokenUri, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer",
                ["assertion"] = assertion,
            }), cancellationToken);
            response.EnsureSuccessStatusCode();

            using var token = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            _accessToken = token.RootElement.GetProperty("access_token").GetString();
            var expiresIn = token.RootElement.TryGetProperty("expires_in", out var e) ? e.GetInt32() : 3600;
            // Expiry is set a minute early, counted from the time taken before the request: with
            // the default 3600 seconds, the token is reused for 3540 seconds.
            _accessTokenExpiry = now.AddSeconds(expiresIn - 60);
            return _accessToken!;
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    /// <summary>
    /// Standard base64 made URL-safe: padding is dropped, plus becomes minus and slash becomes
    /// underscore, so "a+b/==" becomes "a-b_".
    /// </summary>
    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
