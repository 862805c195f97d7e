/*
 * Builds a Google Ads API client from a stored connection. CreateClient first calls
 * ValidateCredentials, which names each empty required credential, and throws
 * InvalidOperationException listing them. It then fills a GoogleAdsConfig for the application
 * OAuth2 flow. It sets the login customer id only when NormalizeCustomerId leaves at least one
 * digit.
 */
using Google.Ads.Gax.Config;
using Google.Ads.GoogleAds.Config;
using Google.Ads.GoogleAds.Lib;
using Lada.Framework.Data.Domains.Ads;
using Microsoft.Extensions.Options;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters.Google;

public class GoogleAdsClientFactory : IGoogleAdsClientFactory
{
    /// <summary>
    /// Same version as the V25 namespaces GoogleAdsMapper imports.
    /// </summary>
    public const string DefaultApiVersion = "v25";

    /// <summary>
    /// Whitespace-only values count as missing. The names come out in a fixed order (ClientId,
    /// ClientSecret, DeveloperToken, RefreshToken), and the list is empty when all four are set.
    /// </summary>
    public List<string> ValidateCredentials(AdsConnection connection)
    {
        var missing = new List<string>();

        if (string.IsNullOrWhiteSpace(connection.ClientId)) missing.Add("ClientId");
        if (string.IsNullOrWhiteSpace(connection.ClientSecret)) missing.Add("ClientSecret");
        if (string.IsNullOrWhiteSpace(connection.DeveloperToken)) missing.Add("DeveloperToken");
        if (string.IsNullOrWhiteSpace(connection.RefreshToken)) missing.Add("RefreshToken");

        return missing;
    }

    public GoogleAdsClient CreateClient(AdsConnection connection)
    {
        var missing = ValidateCredentials(connection);
        if (missing.Count > 0)
        {
            throw new InvalidOperationException(
                $"Kết nối \"{connection.Name}\" còn thiếu thông tin bắt buộc: {string.Join(", ", missing)}.");
        }

        var config = new GoogleAdsConfig
        {
            OAuth2Mode = OAuth2Flow.APPLICATION,
            OAuth2ClientId = connection.ClientId,
            OAuth2ClientSecret = connection.ClientSecret,
            OAuth2RefreshToken = connection.RefreshToken,
            DeveloperToken = connection.DeveloperToken
        };

        // A blank or digit-free id leaves LoginCustomerId at the config's default instead of an
        // empty string.
        var normalizedLoginCustomerId = NormalizeCustomerId(connection.LoginCustomerId);
        if (!string.IsNullOrEmpty(normalizedLoginCustomerId))
        {
            config.LoginCustomerId = normalizedLoginCustomerId;
        }

        return new GoogleAdsClient(config);
    }

    /// <summary>
    /// Keeps digits only, e.g. "123-456-7890" becomes "1234567890". Null, blank or digit-free input
    /// gives null.
    /// </summary>
    public static string? NormalizeCustomerId(string? customerId)
    {
        if (string.IsNullOrWhiteSpace(customerId)) return null;

        var digits = new string(customerId.Where(char.IsDigit).ToArray());
        return string.IsNullOrEmpty(digits) ? null : digits;
    }
}
