/*
 * Builds a GoogleAdsClient from an AdsConnection and checks that connection's credentials,
 * returning a list of strings.
 */
using Google.Ads.GoogleAds.Lib;
using Lada.Framework.Data.Domains.Ads;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters.Google;

public interface IGoogleAdsClientFactory
{
    GoogleAdsClient CreateClient(AdsConnection connection);

    List<string> ValidateCredentials(AdsConnection connection);
}
