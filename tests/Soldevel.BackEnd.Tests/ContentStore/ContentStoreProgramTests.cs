/*
 * Drives the content store through the hosted program. ReadyDraftAsync makes a topic, an author
 * and a draft through the endpoints, approves the draft's thumbnail with its two files, and links
 * the author. The publish, revoke and sync tests take the draft on from there, with the CMS
 * category and the publish switch set through AppConfig. McpCallerAsync issues an access token to
 * an assistant user, turns the MCP on, and returns a function that posts JSON-RPC to /mcp with
 * that token. Other tests cover the import dry run, the deploy check and the OAuth sign-in and
 * consent pages in front of the MCP.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Lada.Framework.Data.Enums;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json.Linq;
using Soldevel.BackEnd.Tests.Startup;
using static Soldevel.BackEnd.Tests.ContentStore.ProgramCalls;

namespace Soldevel.BackEnd.Tests.ContentStore;

/// <summary>
/// The content store's screens through the running program: a topic, an author and a draft made
/// through the endpoints, approved and published; the MCP access token and the OAuth gate before
/// the MCP (register a client, sign in, agree, get a code back); the deploy check.
/// </summary>
[Collection(ProgramCollection.Name)]
public class ContentStoreProgramTests(ProgramHost host) : IClassFixture<ProgramHost>
{
    /// <summary>
    /// Builds a draft payload that passes the content checks. The self-score sections add up to 30
    /// + 18 + 13 + 12 + 9 + 5 = 87, the Total given. The image argument replaces the default
    /// thumbnail when a test needs a different one.
    /// </summary>
    private static object Draft(string topicCode, string slug, object? image = null) => new
    {
        TopicCode = topicCode,
        Slug = slug,
        Title = "Gửi xe máy đi tỉnh an toàn",
        AltTitles = new[] { "Cách gửi xe máy đi tỉnh", "Gửi xe máy liên tỉnh cần gì" },
        MetaDescription = "Những điều cần biết khi gửi xe máy đi tỉnh: giấy tờ, đóng gói, cước và thời gian nhận xe tại bưu cục.",
        SearchIntent = ContentSearchIntent.Informational,
        PrimaryKeyword = "gửi xe máy đi tỉnh",
        Brief = new { PillarLink = "/dich-vu/gui-xe-may", LateralLinks = new[] { "/cuoc-xe-may", "/dong-goi-xe-may" } },
        BodyMarkdown = "## Giấy tờ cần mang\n\nĐăng ký xe bản gốc và căn cước.\n\n## Đóng gói xe\n\nXả hết xăng trước khi giao.",
        // The thumbnail as the validator names it; the OG file and the publish hero read it under other names.
        Images = new[] { image ?? new { OrderNo = 1, Role = ContentImageRole.ThumbnailOg, Decision = ContentImageDecision.RealPhoto, CaptionAlt = "Xe máy đã đóng gói" } },
        SelfScore = new
        {
            GatePassed = true,
            Sections = new Dictionary<string, object>
            {
                ["A_facts"] = new { Score = 30 }, ["B_operations"] = new { Score = 18 }, ["C_structure"] = new { Score = 13 },
                ["D_conversion"] = new { Score = 12 }, ["E_seo"] = new { Score = 9 }, ["F_language"] = new { Score = 5 }
            },
            Total = 87,
            Verdict = ContentSelfScoreVerdict.Pass,
            ReviewerTodos = new[] { "Kiểm giá cước", "Kiểm giấy tờ", "Kiểm thời gian" }
        },
        DraftedBy = "bien-tap"
    };

    /// <summary>Topic, author and draft through the endpoints; the draft's thumbnail approved with its files. Returns the article id.</summary>
    private static async Task<int> ReadyDraftAsync(HttpClient client, string topicCode, string slug, string category)
    {
        // Topic create takes an array, so a single topic is wrapped in one.
        await PostAsync(client, "/api/ContentTopic/Create", new[] { new { TopicCode = topicCode, CategoryL2 = category, Title = "Gửi xe máy đi tỉnh", WeekNo = 7, PageType = ContentPageType.Pillar } });
        // The author's Id is read from Data on the response when the author is linked below.
        var author = await PostAsync(client, "/api/ContentAuthor/CreateOrUpdate", new { FullName = "Nguyễn Văn Biên", RoleTitle = "Biên tập", ProfileUrl = "/tac-gia/bien", IsActive = true });
        var created = await PostAsync(client, "/api/ContentArticle/Create", Draft(topicCode, slug));
        // The whole response is the failure message, so a refusal shows its reason.
        Assert.True((bool)created["Success"]!, created.ToString());
        var articleId = (int)created["Data"]!["ArticleId"]!;
        var article = await GetAsync(client, $"/api/ContentArticle/GetById/{articleId}");
        // The draft's first and only image is the thumbnail, and its Id is needed to approve it.
        var imageId = (int)article["Images"]![0]!["Id"]!;

        // Approving the image sets both files from the slug, for example
        // /uploads/gui-xe-may-di-tinh.jpg and its -og variant. These are the values the publish
        // test later reads back.
        var image = await PostAsync(client, "/api/ContentArticle/SetImageStatus", new
        {
            ImageId = imageId, AssetUrl = $"/uploads/{slug}.jpg", OgAssetUrl = $"/uploads/{slug}-og.jpg", Status = ContentImageStatus.Approved
        });
        Assert.True((bool)image["Success"]!, image.ToString());
        await PostAsync(client, "/api/ContentArticle/SetPeople", new { ArticleId = articleId, AuthorId = (int)author["Data"]!["Id"]! });
        return articleId;
    }

    [Fact]
    public async Task A_draft_with_an_approved_thumbnail_is_approved_and_published_with_that_thumbnail()
    {
        var client = await FounderClientAsync(host, "cs-founder1", "0900002901");
        var articleId = await ReadyDraftAsync(client, "W7-11", "gui-xe-may-di-tinh", "A2");
        // The category's ContentCategoryCode is the CategoryL2 passed to ReadyDraftAsync, A2 here.
        await PostAsync(client, "/api/Category/CreateOrUpdate", new { Name = "Gửi xe máy", ContentType = ContentType.Article, ContentCategoryCode = "A2" });
        // Publishing is switched on through this AppConfig key before Publish is called.
        await PostAsync(client, "/api/AppConfig/CreateOrUpdate", new { Key = "ContentStore.PublishEnabled", Value = "true", Description = "bật" });

        // An approved image counts as reviewed.
        var check = await GetAsync(client, $"/api/ContentArticle/PublishCheck/{articleId}");
        Assert.True((bool)check["Data"]!["Ready"]!, check.ToString());

        // Approve returns the new status in Data, and the Reason is optional, as later tests leave
        // it out.
        var approved = await PostAsync(client, "/api/ContentArticle/Approve", new { ArticleId = articleId, Reason = "Đạt" });
        Assert.True((bool)approved["Success"]!, approved.ToString());
        Assert.Equal(ContentArticleStatus.Approved, approved["Data"]!["Status"]!.ToObject<ContentArticleStatus>());

        // Publishing in mode 2 (ContentPublishModeNow) returns the thumbnail, the OG image and the
        // CMS post id.
        var published = await PostAsync(client, "/api/ContentPublish/Publish", new { ArticleId = articleId, Mode = ContentPublishModeNow });
        Assert.True((bool)published["Success"]!, published.ToString());
        // The two paths are exactly the AssetUrl and OgAssetUrl set when the image was approved.
        Assert.Equal(("/uploads/gui-xe-may-di-tinh.jpg", "/uploads/gui-xe-may-di-tinh-og.jpg"),
            ((string?)published["Data"]!["Thumbnail"], (string?)published["Data"]!["OgImage"]));
        var article = await GetAsync(client, $"/api/ContentArticle/GetById/{articleId}");
        Assert.Equal(ContentArticleStatus.Published, article["Status"]!.ToObject<ContentArticleStatus>());
        // The article now points at the post that publishing created.
        Assert.Equal((int)published["Data"]!["PostId"]!, (int)article["PostId"]!);
    }

    [Fact]
    public async Task A_topic_with_a_draft_is_listed_as_drafted_and_a_gpt_image_2_frame_must_be_sized_in_sixteens()
    {
        var client = await FounderClientAsync(host, "cs-founder9", "0900002913");
        // Making a draft moves the topic to Drafted, which the Status filter on List finds.
        await ReadyDraftAsync(client, "W9-21", "xe-may-da-co-bai", "A3");
        var drafted = JArray.Parse(await client.GetStringAsync("/api/ContentTopic/List?Status=Drafted"));
        Assert.Contains(drafted, t => (string?)t["TopicCode"] == "W9-21");

        // The tool the markdown parser writes for "gptimage" is the one the size rule reads.
        await PostAsync(client, "/api/ContentTopic/Create", new[] { new { TopicCode = "W9-22", CategoryL2 = "A3", Title = "Gửi xe máy đi tỉnh", WeekNo = 9, PageType = ContentPageType.Pillar } });
        // An AI-prompt thumbnail for Gptimage2 whose height 640 is 40 × 16, while its width 1000
        // is 62.5 × 16. The width alone breaks the rule.
        var frame = new
        {
            OrderNo = 1, Role = ContentImageRole.ThumbnailOg, Decision = ContentImageDecision.AiPrompt, FrameCode = "A1", Lane = "B", Tool = ContentImageTool.Gptimage2,
            WidthPx = 1000, HeightPx = 640, BriefVi = "Xe máy đã đóng gói", CaptionAlt = "Xe máy đã đóng gói", PromptEn = "A packed motorbike on a pallet"
        };
        // PostAsJsonAsync is used directly because a refusal is expected, and the raw body is
        // searched for the rule code.
        var refused = await client.PostAsJsonAsync("/api/ContentArticle/Create", Draft("W9-22", "xe-may-khung-anh", frame));
        Assert.Contains("IMG_SIZE_NOT_16", await refused.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Publish mode numbers as the endpoint takes them: 2 publishes at once and 1 leaves the post
    /// waiting in the CMS.
    /// </summary>
    private const int ContentPublishModeNow = 2;
    private const int ContentPublishModeWait = 1;

    [Fact]
    public async Task An_article_waiting_in_the_CMS_is_marked_published_by_the_sync_once_its_post_is_published()
    {
        var client = await FounderClientAsync(host, "cs-founder8", "0900002910");
        var articleId = await ReadyDraftAsync(client, "W7-13", "gui-xe-may-vao-nam", "A4");
        await PostAsync(client, "/api/Category/CreateOrUpdate", new { Name = "Gửi xe máy miền Nam", ContentType = ContentType.Article, ContentCategoryCode = "A4" });
        await PostAsync(client, "/api/AppConfig/CreateOrUpdate", new { Key = "ContentStore.PublishEnabled", Value = "true", Description = "bật" });
        await PostAsync(client, "/api/ContentArticle/Approve", new { ArticleId = articleId });
        // In mode 1 the article stays Approved while a CMS post is made and its id stored on the
        // article.
        var queued = await PostAsync(client, "/api/ContentPublish/Publish", new { ArticleId = articleId, Mode = ContentPublishModeWait });
        Assert.True((bool)queued["Success"]!, queued.ToString());
        var waiting = await GetAsync(client, $"/api/ContentArticle/GetById/{articleId}");
        Assert.Equal(ContentArticleStatus.Approved, waiting["Status"]!.ToObject<ContentArticleStatus>());

        // The post is published through the CMS's own Publish endpoint, outside the content store.
        var post = await client.PutAsJsonAsync("/api/Post/Publish", new { Id = (int)waiting["PostId"]! });
        Assert.True(post.IsSuccessStatusCode, await post.Content.ReadAsStringAsync());
        // The sync takes an empty body and returns the ids of the articles it marked as published.
        var synced = await PostAsync(client, "/api/ContentPublish/SyncPublishedStatus", new { });

        Assert.Contains(articleId, synced["ArticleIds"]!.Select(i => (int)i!));
        var article = await GetAsync(client, $"/api/ContentArticle/GetById/{articleId}");
        Assert.Equal(ContentArticleStatus.Published, article["Status"]!.ToObject<ContentArticleStatus>());
    }

    [Fact]
    public async Task An_approval_revoked_goes_back_to_the_queue_and_can_be_approved_again()
    {
        var client = await FounderClientAsync(host, "cs-founder2", "0900002902");
        var articleId = await ReadyDraftAsync(client, "W7-12", "gui-xe-may-ra-bac", "A3");
        await PostAsync(client, "/api/ContentArticle/Approve", new { ArticleId = articleId });

        // Revoking needs a reason and returns the article to the queue, from which Approve
        // succeeds again.
        var revoked = await PostAsync(client, "/api/ContentArticle/RevokeApproval", new { ArticleId = articleId, Reason = "Sửa giá cước" });
        Assert.True((bool)revoked["Success"]!, revoked.ToString());
        var again = await PostAsync(client, "/api/ContentArticle/Approve", new { ArticleId = articleId });
        Assert.True((bool)again["Success"]!, again.ToString());
        Assert.Equal(ContentArticleStatus.Approved, again["Data"]!["Status"]!.ToObject<ContentArticleStatus>());
    }

    [Fact]
    public async Task An_access_token_issued_on_the_screen_opens_the_MCP_endpoint_whose_topic_list_gives_the_queued_topics()
    {
        var client = await FounderClientAsync(host, "cs-founder3", "0900002903");
        await PostAsync(client, "/api/ContentTopic/Create", new[] { new { TopicCode = "W8-01", CategoryL2 = "A2", Title = "Cước gửi hàng Bắc Nam", WeekNo = 8, PageType = ContentPageType.Pillar } });
        // The topic is set to Queued explicitly after it is created.
        await PostAsync(client, "/api/ContentTopic/UpdateStatus", new { TopicCode = "W8-01", Status = ContentTopicStatus.Queued });
        var CallAsync = await McpCallerAsync(client, "tro-ly-token", "0900002905");
        // The initialize handshake must succeed, and its reply carries serverInfo.
        Assert.Contains("\"serverInfo\"", await CallAsync("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test","version":"1"}}}"""));

        // The writing round's first call gives no status: the tool's default is queued.
        var listed = await CallAsync("""{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"list_topics","arguments":{}}}""");
        Assert.Contains("W8-01", listed);
    }

    /// <summary>An access token issued on the screen to a new assistant, the MCP turned on; returns a call to the MCP endpoint with that token.</summary>
    private async Task<Func<string, Task<string>>> McpCallerAsync(HttpClient client, string assistant, string phone)
    {
        // McpUserAsync makes the assistant user and returns its id, and the token is issued to
        // that user.
        var assistantId = await McpUserAsync(host, assistant, phone);
        // A 30-day token with only the content:read scope.
        var issued = await PostAsync(client, "/api/ContentAccessToken/Create", new { UserId = assistantId, Name = "trợ lý viết", Scopes = new[] { "content:read" }, ExpiresInDays = 30 });
        Assert.True((bool)issued["Success"]!, issued.ToString());
        // PlainToken is the token text the MCP calls send as the bearer value.
        var plain = (string)issued["Data"]!["PlainToken"]!;
        // The MCP endpoint answers only once this AppConfig switch is on.
        await PostAsync(client, "/api/AppConfig/CreateOrUpdate", new { Key = "ContentStore.McpEnabled", Value = "true", Description = "bật" });
        // The in-process server has no client address to check against an allowlist.
        await PostAsync(client, "/api/AppConfig/CreateOrUpdate", new { Key = "ContentStore.McpIpWhitelistEnabled", Value = "false", Description = "tắt" });

        // One client, without cookies from the founder's session, serves every call, so only the
        // bearer token identifies the caller.
        var mcp = host.CreateClient();
        // Each call posts one JSON-RPC body and returns the response text.
        return async json =>
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "/mcp") { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
            request.Headers.Authorization = new("Bearer", plain);
            request.Headers.Accept.ParseAdd("application/json");
            // Both JSON and an event stream are accepted, as the MCP streamable HTTP transport
            // expects of a client.
            request.Headers.Accept.ParseAdd("text/event-stream");
            var response = await mcp.SendAsync(request);
            var body = await response.Content.ReadAsStringAsync();
            // Any status other than 200 fails with the status code and the body in the message.
            Assert.True(response.StatusCode == HttpStatusCode.OK, $"{(int)response.StatusCode} {body}");
            return body;
        };
    }

    [Fact]
    public async Task The_MCP_tool_schemas_and_refusals_name_each_enum_value_once()
    {
        var call = await McpCallerAsync(await FounderClientAsync(host, "cs-founder10", "0900002915"), "tro-ly-schema", "0900002916");
        // The reply is an event stream, so the JSON payload is the text after the first "data: "
        // and is parsed from there.
        var tools = JObject.Parse(Regex.Match(await call("""{"jsonrpc":"2.0","id":1,"method":"tools/list"}"""), "data: (.+)").Groups[1].Value);
        // The JSONPath $..enum collects every enum array at any depth of every tool's input
        // schema.
        var enums = tools.SelectTokens("$..enum").ToList();
        Assert.NotEmpty(enums);
        // For each enum, the number of distinct values equals the number of values, so no value
        // appears twice.
        Assert.All(enums, e => Assert.Equal(e.Select(v => v.ToString()).Distinct().Count(), e.Count()));
        // An unknown status is refused, and the message lists the allowed statuses in this order,
        // each once.
        var refused = await call("""{"jsonrpc":"2.0","id":2,"method":"tools/call","params":{"name":"list_topics","arguments":{"status":"xyz"}}}""");
        Assert.Contains("unused, queued, drafted, published, deprecated", refused);
    }

    [Fact]
    public async Task A_style_base_saved_on_the_image_kit_is_in_the_kit()
    {
        var client = await FounderClientAsync(host, "cs-founder5", "0900002907");
        // IsDefault is set on a lane A style base saved by code.
        await PostAsync(client, "/api/ContentImageKit/SaveStyleBase", new { Code = "SB-A9", Lane = "A", DisplayName = "Bộ nhận diện", StyleBaseText = "flat illustration, brand orange", DoNotText = "no logos", IsDefault = true });
        var kit = await GetAsync(client, "/api/ContentImageKit/GetKit");
        // The kit is looked up by code, since other style bases may be in it.
        var style = Assert.Single(kit["StyleBases"]!, s => (string?)s["Code"] == "SB-A9");
        Assert.Equal("flat illustration, brand orange", (string?)style["StyleBaseText"]);
    }

    [Fact]
    public async Task A_run_log_is_kept_with_its_average_score()
    {
        var client = await FounderClientAsync(host, "cs-founder6", "0900002908");
        var appended = await PostAsync(client, "/api/ContentRunLog/Append", new { RunDate = "2026-12-14", TopicCodes = new[] { "W7-21", "W7-22" }, Scores = new[] { 80, 91 }, TriggeredBy = "tro-ly" });
        var log = await GetAsync(client, $"/api/ContentRunLog/GetById/{(int)appended["Data"]!["Id"]!}");
        // The average of the two scores: (80 + 91) / 2 = 85.5.
        Assert.Equal(85.5m, (decimal)log["AvgScore"]!);
        // The topic codes come back in the order they were sent.
        Assert.Equal(new[] { "W7-21", "W7-22" }, log["TopicCodes"]!.Select(t => (string)t!));
    }

    [Fact]
    public async Task A_dry_run_import_names_the_sections_a_file_lacks()
    {
        var client = await FounderClientAsync(host, "cs-founder7", "0900002909");
        // The form field name "files" and the file name are what the import reads. The file has a
        // title and one "## Cước" section but none of the required sections.
        using var form = new MultipartFormDataContent { { new StringContent("# Gửi hàng đi tỉnh\n\n## Cước\n\nGiá tốt.\n"), "files", "w9-01.md" } };
        var response = await client.PostAsync("/api/ContentImport/Upload?dryRun=true", form);
        // Files[0] is the result for the single uploaded file.
        var file = JObject.Parse(await response.Content.ReadAsStringAsync())["Data"]!["Files"]![0]!;
        Assert.Equal(("w9-01.md", false), ((string?)file["FileName"], (bool)file["Success"]!));
        // The missing draft section is named in capitals, while the file in the next test writes
        // "Bài nháp" and is accepted, so headings are matched regardless of case.
        Assert.Contains(file["Errors"]!, e => (string?)e["Rule"] == "MD_SECTION_MISSING" && ((string)e["Message"]!).Contains("(b) BÀI NHÁP"));
    }

    [Fact]
    public async Task A_dry_run_import_reads_a_labelled_topic_code_and_an_image_section_that_names_briefs()
    {
        var client = await FounderClientAsync(host, "cs-founder-labels", "0900015103");
        // The first line carries the topic code after a label, followed by the four lettered
        // sections as level-one headings.
        const string draft = "Mã đề: W9-02 · B1 · Pillar\n\n# (a) Brief\n\nÝ chính.\n\n# (b) Bài nháp\n\nNội dung.\n\n# (c) Bộ ảnh và brief ảnh\n\nẢnh 1.\n\n# (d) Tự chấm\n\nTổng: 80\n";
        using var form = new MultipartFormDataContent { { new StringContent(draft), "files", "w9-02.md" } };
        var response = await client.PostAsync("/api/ContentImport/Upload?dryRun=true", form);
        var errors = JObject.Parse(await response.Content.ReadAsStringAsync())["Data"]!["Files"]![0]!["Errors"]!;
        // The labelled first line gives the topic code, so no missing-code error is reported.
        Assert.DoesNotContain(errors, e => (string?)e["Rule"] == "MD_TOPIC_CODE_MISSING");
        Assert.DoesNotContain(errors, e => (string?)e["Rule"] == "MD_SECTION_MISSING");
    }

    [Fact]
    public async Task The_deploy_check_finds_every_content_store_role_seeded()
    {
        var client = await FounderClientAsync(host, "cs-founder4", "0900002904");
        var check = await GetAsync(client, "/api/ContentStore/DeployCheck");
        var roles = check["Roles"]!.Where(r => ((string)r["Role"]!).StartsWith("ContentStore.")).ToList();
        // Exactly ten roles start with "ContentStore.", and the deploy check reports each one as
        // seeded.
        Assert.Equal(10, roles.Count);
        Assert.All(roles, r => Assert.True((bool)r["Seeded"]!, r.ToString()));
    }

    /// <summary>
    /// Collects the hidden inputs of a form, whatever the order of their attributes, as long as
    /// values are in double quotes. A repeated name keeps its last value, and values are
    /// HTML-decoded.
    /// </summary>
    private static Dictionary<string, string> HiddenInputs(string html) =>
        Regex.Matches(html, "<input[^>]*type=\"hidden\"[^>]*>")
            .Select(m => (Name: Regex.Match(m.Value, "name=\"([^\"]+)\"").Groups[1].Value, Value: Regex.Match(m.Value, "value=\"([^\"]*)\"").Groups[1].Value))
            .GroupBy(x => x.Name).ToDictionary(g => g.Key, g => System.Net.WebUtility.HtmlDecode(g.Last().Value));

    [Fact]
    public async Task A_registered_client_gets_a_code_after_sign_in_and_consent()
    {
        // The user is made with the shared Password that is used to sign in below.
        await McpUserAsync(host, "tro-ly-oauth", "0900002906");
        // Redirects are not followed, so each step's Location header can be checked and followed
        // by hand. Cookies from sign-in still carry over to the consent step.
        var browser = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        // Registers a public client, with no secret and a single redirect URI, through dynamic
        // client registration.
        var registered = await browser.PostAsJsonAsync("/connect/register", new Dictionary<string, object>
        {
            ["client_name"] = "Trợ lý thử", ["redirect_uris"] = new[] { "http://127.0.0.1:9999/cb" },
            ["grant_types"] = new[] { "authorization_code" }, ["response_types"] = new[] { "code" }, ["token_endpoint_auth_method"] = "none"
        });
        var client = JObject.Parse(await registered.Content.ReadAsStringAsync());
        var clientId = (string?)client["client_id"];
        Assert.False(string.IsNullOrEmpty(clientId), client.ToString());

        // A PKCE S256 challenge: the base64url SHA-256 of a 50-character verifier, within the 43
        // to 128 characters the standard allows.
        var challenge = WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(new string('v', 50))));
        // Besides PKCE, the request carries state s1 and a resource naming the MCP endpoint.
        var authorize = QueryHelpers.AddQueryString("/connect/authorize", new Dictionary<string, string?>
        {
            ["client_id"] = clientId, ["response_type"] = "code", ["redirect_uri"] = "http://127.0.0.1:9999/cb", ["scope"] = "content:read",
            ["code_challenge"] = challenge, ["code_challenge_method"] = "S256", ["state"] = "s1", ["resource"] = "http://127.0.0.1:5000/mcp"
        });

        var toLogin = await browser.GetAsync(authorize);
        // A browser that has not signed in is sent to the login page first.
        Assert.Equal(HttpStatusCode.Redirect, toLogin.StatusCode);
        var loginPage = await browser.GetAsync(toLogin.Headers.Location);
        var loginHtml = await loginPage.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, loginPage.StatusCode);
        // The hidden fields the login page rendered are sent back unchanged, with the user name
        // and password added.
        var login = HiddenInputs(loginHtml);
        login["UserName"] = "tro-ly-oauth";
        login["Password"] = Password;
        var signedIn = await browser.PostAsync("/connect/login", new FormUrlEncodedContent(login));
        // A successful sign-in answers with a redirect, and the body is shown if it does not.
        Assert.True(signedIn.StatusCode == HttpStatusCode.Redirect, await signedIn.Content.ReadAsStringAsync());

        var consentPage = await browser.GetAsync(signedIn.Headers.Location);
        var consentHtml = await consentPage.Content.ReadAsStringAsync();
        Assert.Equal(HttpStatusCode.OK, consentPage.StatusCode);
        // The consent page shows the name the client registered with.
        Assert.Contains("Trợ lý thử", System.Net.WebUtility.HtmlDecode(consentHtml));
        var consent = HiddenInputs(consentHtml);
        // The consent form's hidden fields are sent back with the decision set to accept.
        consent["decision"] = "accept";
        var granted = await browser.PostAsync("/connect/authorize", new FormUrlEncodedContent(consent));

        Assert.Equal(HttpStatusCode.Redirect, granted.StatusCode);
        var back = granted.Headers.Location!;
        // Consent redirects to the registered callback with a query string.
        Assert.StartsWith("http://127.0.0.1:9999/cb?", back.ToString());
        var query = QueryHelpers.ParseQuery(back.Query);
        Assert.Equal("s1", query["state"].ToString());
        // The state s1 comes back unchanged, along with a non-empty code. The code is not
        // exchanged for a token here.
        Assert.False(string.IsNullOrEmpty(query["code"]));
    }

    [Fact]
    public async Task The_denied_page_renders_its_message()
    {
        // A client that has not signed in may open the denied page, and the reason missing_request
        // picks its message.
        var page = await host.CreateClient().GetAsync("/connect/denied?reason=missing_request");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("Thiếu yêu cầu cấp quyền", System.Net.WebUtility.HtmlDecode(await page.Content.ReadAsStringAsync()));
    }
}
