using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json.Linq;
using Soldevel.BackEnd.Tests.Startup;
using static Soldevel.BackEnd.Tests.ContentStore.ContentAdsJobsProgram;

namespace Soldevel.BackEnd.Tests.ContentStore;

/// <summary>
/// The MCP's OAuth gate as an assistant's connector walks it: register a client, sign in on the
/// login page, agree on the consent page, get a code back at the client's address.
/// </summary>
[Collection(ContentAdsJobsProgram.Name)]
public class ConnectProgramTests(ProgramHost host)
{
    private static Dictionary<string, string> HiddenInputs(string html) =>
        Regex.Matches(html, "<input[^>]*type=\"hidden\"[^>]*>")
            .Select(m => (Name: Regex.Match(m.Value, "name=\"([^\"]+)\"").Groups[1].Value, Value: Regex.Match(m.Value, "value=\"([^\"]*)\"").Groups[1].Value))
            .GroupBy(x => x.Name).ToDictionary(g => g.Key, g => System.Net.WebUtility.HtmlDecode(g.Last().Value));

    [Fact]
    public async Task A_registered_client_gets_a_code_after_sign_in_and_consent()
    {
        await McpUserAsync(host, "tro-ly-oauth", "0900002906");
        var browser = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        var registered = await browser.PostAsJsonAsync("/connect/register", new Dictionary<string, object>
        {
            ["client_name"] = "Trợ lý thử", ["redirect_uris"] = new[] { "http://127.0.0.1:9999/cb" },
            ["grant_types"] = new[] { "authorization_code" }, ["response_types"] = new[] { "code" }, ["token_endpoint_auth_method"] = "none"
        });
        var client = JObject.Parse(await registered.Content.ReadAsStringAsync());
        var clientId = (string?)client["client_id"];
        Assert.False(string.IsNullOrEmpty(clientId), client.ToString());

        var challenge = WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(new string('v', 50))));
        var authorize = QueryHelpers.AddQueryString("/connect/authorize", new Dictionary<string, string?>
        {
            ["client_id"] = clientId, ["response_type"] = "code", ["redirect_uri"] = "http://127.0.0.1:9999/cb", ["scope"] = "content:read",
            ["code_challenge"] = challenge, ["code_challenge_method"] = "S256", ["state"] = "s1", ["resource"] = "http://127.0.0.1:5000/mcp"
        });

        var toLogin = await browser.GetAsync(authorize);
        Assert.Equal(HttpStatusCode.Redirect, toLogin.StatusCode);
        var loginPage = await browser.GetAsync(toLogin.Headers.Location);
        var loginHtml = await loginPage.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, loginPage.StatusCode);
        var login = HiddenInputs(loginHtml);
        login["UserName"] = "tro-ly-oauth";
        login["Password"] = Password;
        var signedIn = await browser.PostAsync("/connect/login", new FormUrlEncodedContent(login));
        Assert.True(signedIn.StatusCode == HttpStatusCode.Redirect, await signedIn.Content.ReadAsStringAsync());

        var consentPage = await browser.GetAsync(signedIn.Headers.Location);
        var consentHtml = await consentPage.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, consentPage.StatusCode);
        Assert.Contains("Trợ lý thử", System.Net.WebUtility.HtmlDecode(consentHtml));
        var consent = HiddenInputs(consentHtml);
        consent["decision"] = "accept";
        var granted = await browser.PostAsync("/connect/authorize", new FormUrlEncodedContent(consent));

        Assert.Equal(HttpStatusCode.Redirect, granted.StatusCode);
        var back = granted.Headers.Location!;
        Assert.StartsWith("http://127.0.0.1:9999/cb?", back.ToString());
        var query = QueryHelpers.ParseQuery(back.Query);
        Assert.Equal("s1", query["state"].ToString());
        Assert.False(string.IsNullOrEmpty(query["code"]));
    }

    [Fact]
    public async Task The_denied_page_renders_its_message()
    {
        var page = await host.CreateClient().GetAsync("/connect/denied?reason=missing_request");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("Thiếu yêu cầu cấp quyền", System.Net.WebUtility.HtmlDecode(await page.Content.ReadAsStringAsync()));
    }
}
