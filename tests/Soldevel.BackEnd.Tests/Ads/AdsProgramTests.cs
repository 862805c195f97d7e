using System.Net;
using Newtonsoft.Json.Linq;
using Soldevel.BackEnd.Tests.ContentStore;
using Soldevel.BackEnd.Tests.Startup;

namespace Soldevel.BackEnd.Tests.Ads;

/// <summary>The ads screens through the running program.</summary>
[Collection(ContentAdsJobsProgram.Name)]
public class AdsProgramTests(ProgramHost host)
{
    [Fact]
    public async Task The_OAuth_callback_without_an_error_reaches_the_connection_service()
    {
        var response = await host.CreateClient().GetAsync("/api/ads/connection/oauth-callback?code=abc&state=khong-co");
        var body = JObject.Parse(await response.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.False((bool)body["success"]!);
        Assert.Contains("state", (string)body["message"]!);
    }
}
