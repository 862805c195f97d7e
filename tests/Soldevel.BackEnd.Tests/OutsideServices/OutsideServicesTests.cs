/*
 * Runs the program's calls to outside services against the OutsideServicesStandIn fixture: search
 * analytics and index inspection, geocoding, the Facebook page channel, VAT invoices, speech, AI
 * completion, phone push and mail. Each test signs in a fresh Founder through FounderClientAsync.
 * It saves the settings a feature reads, starts the feature through an endpoint or through
 * RunJobAsync, and reads the result back through the API or the database. Work that finishes in
 * the background is waited on with Eventually.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Notifications;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using OutsideServices;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.Jobs;
using Soldevel.BackEnd.Tests.Startup;

namespace Soldevel.BackEnd.Tests.OutsideServices;

/// <summary>
/// The program with its Development settings and the outside services' stand-in beside it: each
/// family's client sends the request the stand-in answers, and the job keeps what came back.
/// </summary>
[Collection(Soldevel.BackEnd.Tests.Startup.ProgramCollection.Name)]
public class OutsideServicesTests : IClassFixture<OutsideServicesStandIn>, IClassFixture<ProgramHost>
{
    private readonly ProgramHost _host;

    /// <summary>
    /// The fixture parameter is taken only so that xUnit creates it for this class; nothing here
    /// keeps it.
    /// </summary>
    public OutsideServicesTests(OutsideServicesStandIn standIn, ProgramHost host) => _host = host;

    /// <summary>
    /// Set by FounderClientAsync, so it names the Founder of the most recent call and is valid only
    /// after that call.
    /// </summary>
    private string _founder = string.Empty;

    private async Task<HttpClient> FounderClientAsync()
    {
        // A random six-hex-digit suffix gives every call a Founder no other test has used.
        _founder = "outside" + Guid.NewGuid().ToString("N")[..6];
        return (await HostedFounder.LogInAsync(_host, _founder)).Client;
    }

    /// <summary>
    /// Runs the work on a DbContext from a new scope, which is disposed once the returned task
    /// completes.
    /// </summary>
    private async Task<T> WithContext<T>(Func<LadaDbContext, Task<T>> work)
    {
        using var scope = _host.Services.CreateScope();
        return await work(scope.ServiceProvider.GetRequiredService<LadaDbContext>());
    }

    /// <summary>
    /// Reads once, then up to 40 more times, 250 ms apart, until done holds, which allows about 10
    /// seconds. The last value is returned even if done never held, so callers assert on it
    /// afterwards.
    /// </summary>
    private static async Task<T> Eventually<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var value = await read();
        for (var i = 0; i < 40 && !done(value); i++)
        {
            await Task.Delay(250);
            value = await read();
        }
        return value;
    }

    /// <summary>Settings saved on the AppConfig screen.</summary>
    private static async Task SaveSettingsAsync(HttpClient client, params (string Key, string Value)[] settings)
    {
        // One request per key, in the given order. HostedFounder.ReadAsync handles each response.
        foreach (var (key, value) in settings)
            await HostedFounder.ReadAsync(await client.PostAsJsonAsync("/api/AppConfig/CreateOrUpdate", new { Key = key, Value = value }));
    }

    /// <summary>One run of a job, as the scheduler starts it.</summary>
    private async Task RunJobAsync<TJob>(Func<TJob, Task<BaseResult>> run)
    {
        using var scope = _host.Services.CreateScope();
        // ActivatorUtilities builds the job from this scope's services, as dependency injection
        // would. Any arguments the job needs come from the container.
        var result = await run(ActivatorUtilities.CreateInstance<TJob>(scope.ServiceProvider));
        Assert.True(result.Result == Result.Success, result.Message);
    }

    [Fact]
    public async Task Search_console_performance_and_summary_read_the_figures_the_analytics_pull_stored()
    {
        var client = await FounderClientAsync();
        // The job reads these settings when it runs, so they are saved first. A window of 3 days
        // makes three daily rows.
        await SaveSettingsAsync(client, ("Search.Google.Enabled", "true"), ("Search.Google.SiteUrl", "https://lada.example.vn/"), ("Search.Google.AnalyticsWindowDays", "3"));
        // The figures exist only after this pull, and the endpoints below read what it stored.
        await RunJobAsync<SearchAnalyticsPullJob>(job => job.Execute());

        // The stand-in answers 100 + (day number % 50) impressions for each day asked, with one query a day.
        var performance = JObject.Parse(await client.GetStringAsync("/api/search-console/performance"));
        var days = performance["TheoNgay"]!.Select(d => DateOnly.Parse((string)d["Date"]!)).ToList();
        Assert.Equal(3, days.Count);
        // For a day whose DayNumber ends in 1,234, the impressions are 100 + 34 = 134. The total
        // is the sum over the three days returned.
        Assert.Equal(days.Sum(d => 100 + d.DayNumber % 50), (int)performance["Impressions"]!);
        // With one query per day, the three days give three top queries.
        Assert.Equal(3, JArray.Parse(await client.GetStringAsync("/api/search-console/performance/top-queries")).Count);
        Assert.True((bool)JObject.Parse(await client.GetStringAsync("/api/search-console/summary"))["HasMetrics"]!);
    }

    [Fact]
    public async Task Search_console_labels_the_sitemaps_pages_by_their_content_the_widgets_count_googles_verdicts_and_a_submission_counts_its_urls()
    {
        var client = await FounderClientAsync();
        // One product, job post, post and topic are created, and each is expected to get its own
        // URL record.
        await HostedFounder.ReadAsync(await client.PostAsJsonAsync("/api/Product/CreateOrUpdate", new { Name = "Chuyển phát hỏa tốc", ShortDescription = "Giao trong ngày", Description = "<p>Nhanh</p>" }));
        await HostedFounder.ReadAsync(await client.PostAsJsonAsync("/api/Job/CreateOrUpdate", new { Title = "Tài xế xe tải Bình Dương", MinSalary = 10_000_000, MaxSalary = 15_000_000, StartDate = DateTimeOffset.Now, EndDate = DateTimeOffset.Now.AddMonths(2) }));
        await HostedFounder.ReadAsync(await client.PostAsJsonAsync("/api/Post/CreateOrUpdate", new { Title = "Giá cước dịp Tết", ShortDescription = "Bảng giá", Description = "<p>Giá</p>" }));
        await HostedFounder.ReadAsync(await client.PostAsJsonAsync("/api/Topic/CreateOrUpdate", new { SystemName = "gioi-thieu", Title = "Giới thiệu", Description = "<p>Về chúng tôi</p>" }));
        // Maps each record's path, the slug with a leading slash, to its entity name. These are
        // the pages the sitemap lists.
        var records = (await HostedFounder.ReadAsync(await client.PostAsJsonAsync("/api/UrlRecord/search", HostedFounder.Search(new { }))))["Items"]!
            .ToDictionary(r => "/" + (string)r["Slug"]!, r => (string)r["EntityName"]!);

        // Our own sitemap: the home page, the pages made above, and a network page on another origin, which Google does not index.
        var locs = records.Keys.Append("/").Select(p => "https://lada.example.vn" + p).Append("http://lada.example.vn/mang-luoi/buu-cuc-thu-duc");
        await using var site = WebApplication.Create();
        // Port 0 makes the system choose a free port. The real address is read back from site.Urls
        // after the site starts.
        site.Urls.Add("http://127.0.0.1:0");
        site.MapGet("/sitemap.xml", () => Results.Text($"<urlset xmlns=\"http://www.sitemaps.org/schemas/sitemap/0.9\">{string.Concat(locs.Select(l => $"<url><loc>{l}</loc></url>"))}</urlset>", "application/xml"));
        await site.StartAsync();
        // The sitemap setting points at the local site started above, so the jobs read the listed
        // URLs from it.
        await SaveSettingsAsync(client, ("Search.Google.Enabled", "true"), ("Search.Google.SiteUrl", "https://lada.example.vn/"), ("Search.Google.SitemapUrl", site.Urls.First() + "/sitemap.xml"));
        // The sync must run before the inspection, which checks the URLs the sync stored.
        await RunJobAsync<SearchInventorySyncJob>(job => job.Execute());
        await RunJobAsync<SearchIndexInspectJob>(job => job.Execute());

        var labels = (await HostedFounder.ReadAsync(await client.PostAsJsonAsync("/api/search-console/search", HostedFounder.Search(new { }))))["Items"]!
            .ToDictionary(u => (string)u["Path"]!, u => (string)u["GroupName"]!);
        var expected = new Dictionary<string, string> { ["Product"] = "Dịch vụ", ["JobPost"] = "Tin tuyển dụng", ["Post"] = "Bài viết", ["Topic"] = "Chủ đề" };
        // Each record's entity name maps to a group label. The home page and the network page add
        // their own labels, and both sides are sorted by path before comparing.
        Assert.Equal(records.ToDictionary(r => r.Key, r => expected[r.Value]).Append(new("/", "Trang tĩnh")).Append(new("/mang-luoi/buu-cuc-thu-duc", "Bưu cục")).OrderBy(l => l.Key), labels.OrderBy(l => l.Key));

        foreach (var code in new[] { "search.index-summary", "search.not-indexed" })
        {
            // A widget is defined first, then found in the library by code and added to the
            // dashboard. The data call needs the placed widget's id from the layout, not the
            // library id.
            await HostedFounder.ReadAsync(await client.PostAsJsonAsync("/api/WidgetAdmin/CreateOrUpdate", new { Code = code, Name = code, Type = "table" }));
            var widget = (await HostedFounder.ReadAsync(await client.GetAsync("/api/Dashboard/GetWidgetLibrary"))).Single(w => (string?)w["Code"] == code);
            await HostedFounder.ReadAsync(await client.PostAsJsonAsync("/api/Dashboard/AddWidget", new { WidgetId = (int)widget["Id"]! }));
        }
        var placed = (await HostedFounder.ReadAsync(await client.GetAsync("/api/Dashboard/GetLayout")))["Zones"]!.SelectMany(z => z["Widgets"]!).ToDictionary(w => (string)w["Code"]!, w => (int)w["Id"]!);
        var summary = (await HostedFounder.ReadAsync(await client.GetAsync($"/api/Dashboard/GetWidgetData/{placed["search.index-summary"]}")))["Data"]!;
        // The indexed count is every record plus the home page; the network page is missing from
        // it.
        Assert.Equal(records.Count + 1, (int)summary["Rows"]!.Single(r => (string?)r["ChiSo"] == "Đã index")!["SoTrang"]!);
        var notIndexed = (await HostedFounder.ReadAsync(await client.GetAsync($"/api/Dashboard/GetWidgetData/{placed["search.not-indexed"]}")))["Data"]!;
        // Exactly one page is listed as not indexed.
        Assert.Equal("http://lada.example.vn/mang-luoi/buu-cuc-thu-duc", (string?)Assert.Single(notIndexed["Ds"]!)["Url"]);

        // A submission shows Google's figures at once: the sitemap's own <url> entries.
        await SaveSettingsAsync(client, ("Search.Google.SubmitEnabled", "true"));
        // Submission is switched on only now, after the jobs above have already run.
        Assert.Equal(1, (int)(await HostedFounder.ReadAsync(await client.PostAsync("/api/search-console/submit-sitemap-now", null)))["Result"]!);
        // The submitted count equals the number of <url> entries served, which is the records plus
        // two.
        Assert.Equal(locs.Count(), (int?)(await HostedFounder.ReadAsync(await client.GetAsync("/api/search-console/sitemap-status")))["UrlCountSubmitted"]);
    }

    [Fact]
    public async Task Maps_geocoding_stores_the_coordinates_of_the_wards_address()
    {
        var client = await FounderClientAsync();
        // City, district and ward are saved one after another, because each child needs its
        // parent's generated Id.
        var wardId = await WithContext(async db =>
        {
            var city = new Location { Name = "Hồ Chí Minh", Level = 1 };
            db.Add(city);
            await db.SaveChangesAsync();
            var district = new Location { Name = "Quận 1", Level = 2, ParentId = city.Id };
            db.Add(district);
            await db.SaveChangesAsync();
            var ward = new Location { Name = "Phường Bến Nghé", Level = 3, ParentId = district.Id };
            db.Add(ward);
            await db.SaveChangesAsync();
            return ward.Id;
        });

        var answer = await client.PostAsJsonAsync("/api/Location/BatchUpdateLatLong", new[] { wardId });
        // The answer reports that one of the one requested wards was updated.
        Assert.Contains("1/1", await answer.Content.ReadAsStringAsync());

        var ward = await WithContext(db => db.Set<Location>().AsNoTracking().SingleAsync(l => l.Id == wardId));
        // The address is ward, district and city joined by commas. The stored coordinates must
        // equal what GoogleMaps.Point gives for that string.
        var expected = GoogleMaps.Point("Phường Bến Nghé,Quận 1,Hồ Chí Minh");
        Assert.Equal((expected.Lat, expected.Lng), (ward.Lat, ward.Long));
    }

    [Fact]
    public async Task Messenger_page_connects_and_a_sent_message_keeps_its_platform_id()
    {
        var client = await FounderClientAsync();
        // The page list is requested with a user access token, and the first page returned is
        // connected.
        var pages = JObject.Parse(await (await client.PostAsJsonAsync("/api/socialchat/channel/facebook/pages", new { UserAccessToken = "user-token-test" })).Content.ReadAsStringAsync());
        var pageId = (string)pages["Pages"]![0]!["Id"]!;
        var connect = JObject.Parse(await (await client.PostAsJsonAsync("/api/socialchat/channel/facebook/connect", new { UserAccessToken = "user-token-test", PageId = pageId })).Content.ReadAsStringAsync());
        Assert.Equal(1, (int)connect["Result"]!);
        // The channel is found by the page id, and it must be active before webhook messages are
        // taken in.
        var channel = JArray.Parse(await client.GetStringAsync("/api/socialchat/channel/all")).Single(c => (string?)c["ExternalChannelId"] == pageId);
        await client.PostAsync($"/api/socialchat/channel/{channel["Id"]}/set-active?isActive=true", null);

        // A customer writes to the page and sends a picture (one the stand-in serves); the webhook is
        // signed with the Development app secret. The program looks up the customer's name on the platform.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Settings are read from the running program, so the signature and paths below use the
        // same values the program uses.
        var settings = _host.Services.GetRequiredService<IConfiguration>();
        var picture = settings["DriverPaymentBank:QrImageBaseUrl"] + "TCB-1903555777-compact.png";
        // Serialized once: the signature is computed over these exact bytes, and any
        // re-serialization that changed them would fail the check.
        var body = JsonSerializer.Serialize(new
        {
            @object = "page",
            entry = new[] { new { id = pageId, time = now, messaging = new object[] {
                new { sender = new { id = "7000000000004321" }, recipient = new { id = pageId }, timestamp = now, message = new { mid = "m_in_test", text = "Xin chào" } },
                new { sender = new { id = "7000000000004321" }, recipient = new { id = pageId }, timestamp = now, message = new { mid = "m_in_picture", attachments = new[] { new { type = "image", payload = new { url = picture } } } } } } } }
        });
        var webhook = new HttpRequestMessage(HttpMethod.Post, "/api/socialchat/webhook/facebook") { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        // The header is "sha256=" followed by the lowercase hex HMAC-SHA256 of the body, keyed
        // with the configured app secret.
        webhook.Headers.Add("X-Hub-Signature-256", "sha256=" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(settings["SocialChat:Facebook:AppSecret"]!), Encoding.UTF8.GetBytes(body))));
        await client.SendAsync(webhook);
        // The conversation can appear only after the webhook has been handled, so the search is
        // repeated until this sender's conversation appears.
        var conversation = await Eventually(
            async () => JObject.Parse(await (await client.PostAsJsonAsync("/api/socialchat/conversation/search", new { })).Content.ReadAsStringAsync())["Items"]!
                .FirstOrDefault(c => (string?)c["ExternalUserId"] == "7000000000004321"),
            c => c != null);
        Assert.Equal("Khách 4321", (string?)conversation!["ExternalUserName"]);

        var sent = JObject.Parse(await (await client.PostAsJsonAsync("/api/socialchat/send", new { ConversationId = (int)conversation["Id"]!, Content = "Shop chào bạn" })).Content.ReadAsStringAsync());
        Assert.Equal(1, (int)sent["Result"]!);
        var detail = await client.GetStringAsync($"/api/socialchat/conversation/{conversation["Id"]}");
        // Finds the outgoing message by its text wherever Messages sits in the detail JSON. Single
        // also checks that it was stored once.
        var message = JObject.Parse(detail).SelectTokens("$..Messages[*]").Single(m => (string?)m["Content"] == "Shop chào bạn");
        // The message id came back from the platform call, which shows the send reached it.
        Assert.StartsWith("m_", (string?)message["ExternalMessageId"]);

        // The media archive job stores the customer's picture under the media root and serves it from the media domain.
        using (var scope = _host.Services.CreateScope())
            await ActivatorUtilities.CreateInstance<ChatMediaArchiveJob>(scope.ServiceProvider).Execute();
        var stored = JObject.Parse(await client.GetStringAsync($"/api/socialchat/conversation/{conversation["Id"]}")).SelectTokens("$..Messages[*]").Single(m => (string?)m["ExternalMessageId"] == "m_in_picture");
        var (domain, url) = (settings["MediaProcessingSettings:Domain"]!.TrimEnd('/'), (string)stored["AttachmentUrl"]!);
        Assert.StartsWith(domain + "/Images/Chat/", url);
        // The part of the URL after the domain and its slash is taken as a path under the media
        // root.
        var file = Path.Combine(Path.GetFullPath(settings["MediaProcessingSettings:RootPath"]!), url[(domain.Length + 1)..]);
        // The stored file must match, byte for byte, the picture served at its original URL.
        Assert.Equal(await new HttpClient().GetByteArrayAsync(picture), await File.ReadAllBytesAsync(file));
    }

    [Fact]
    public async Task Vat_sync_stores_the_invoices_the_service_lists_for_the_dates()
    {
        var client = await FounderClientAsync();
        // InvoiceDirection and the date range select which invoices the service returns. Both ends
        // of the range are included.
        var answer = JObject.Parse(await (await client.PostAsJsonAsync("/api/VatInvoice/SyncManual", new
        {
            FromDate = new DateTimeOffset(2026, 3, 1, 0, 0, 0, TimeSpan.Zero),
            ToDate = new DateTimeOffset(2026, 3, 3, 0, 0, 0, TimeSpan.Zero),
            InvoiceDirection = 2
        })).Content.ReadAsStringAsync());
        Assert.Equal(1, (int)answer["Result"]!);

        var notes = await WithContext(db => db.Set<Lada.Framework.Data.Domains.Finance.VatInvoice>()
            .Where(v => v.InvoiceDirection == 2 && v.BuyerTaxCode == "0100000001").Select(v => v.Note).ToListAsync());
        // One invoice per day of the range, three in all, compared after sorting by note.
        Assert.Equal(new[] { "Hóa đơn ngày 01/03/2026", "Hóa đơn ngày 02/03/2026", "Hóa đơn ngày 03/03/2026" }, notes.Order());
    }

    [Fact]
    public async Task Speech_status_probe_gets_audio_from_the_VieNeu_service()
    {
        var client = await FounderClientAsync();
        var status = JObject.Parse(await client.GetStringAsync("/api/Tts/Status"));
        // The engine and the probe's result come from one status call, so the probe runs as part
        // of that request.
        Assert.Equal("VieNeuCloudEngine", (string?)status["Engine"]);
        Assert.Equal("Success", (string?)status["Probe"]!["Result"]);
        // The status object is the failure message, so a short answer shows its details.
        Assert.True((int)status["Probe"]!["AudioBytes"]! > 44, status.ToString());
    }

    [Theory]
    [InlineData("Anthropic")]
    [InlineData("OpenAI")]
    [InlineData("Gemini")]
    public async Task Ai_provider_client_gets_a_reply_to_its_prompt_from_the_configured_address(string providerType)
    {
        var factory = _host.Services.GetRequiredService<Lada.Framework.Infrastructures.Services.Ai.ILlmClientFactory>();
        // The factory picks the client by ProviderType. Only the key is given, and the address
        // comes from the program's configuration.
        var client = factory.Create(new Lada.Framework.Infrastructures.Services.Ai.LlmEndpoint { ProviderType = providerType, ApiKey = "local-key" });
        var result = await client.CompleteAsync(new Lada.Framework.Infrastructures.Services.Ai.LlmRequest
        {
            Model = "stand-in-chat",
            Messages = [new(Lada.Framework.Infrastructures.Services.Ai.LlmRole.User, "Giá cước Hà Nội đi Huế?")]
        });
        // The test expects the reply to contain the prompt text, which shows the prompt reached
        // the service.
        Assert.Contains("Giá cước Hà Nội đi Huế?", result.Text);
    }

    [Fact]
    public async Task Push_to_phones_drops_the_device_the_service_calls_unregistered()
    {
        var client = await FounderClientAsync();
        // Reads _founder, so FounderClientAsync must have run first.
        var userId = await WithContext(db => db.Users.Where(u => u.UserName == _founder).Select(u => u.Id).SingleAsync());
        var (good, gone) = await WithContext(async db =>
        {
            // Send names this category by SystemName, so it is saved together with the two device
            // tokens.
            db.Add(new NotificationCategory { SystemName = "OUTSIDE_TEST", DisplayName = "Thử", GroupName = "test", GroupDisplayName = "Thử", IsActive = true });
            var working = new DeviceToken { UserId = userId, Token = "fcm-device-token-1", IsActive = true };
            // Both tokens start active. Only the service's answer can mark this one inactive.
            var stale = new DeviceToken { UserId = userId, Token = "not a device token", IsActive = true };
            db.AddRange(working, stale);
            await db.SaveChangesAsync();
            return (working.Id, stale.Id);
        });

        // The notification targets only this user, whose two tokens were added above.
        var send = await client.PostAsJsonAsync("/api/NotificationAdmin/Send", new { SystemName = "OUTSIDE_TEST", Title = "Chào", Content = "Thử gửi", Scope = 2, ScopeValue = userId.ToString() });
        Assert.True(send.IsSuccessStatusCode, await send.Content.ReadAsStringAsync());

        // Sending finishes in the background, so the tokens are read until the stale one turns
        // inactive.
        var active = await Eventually(
            () => WithContext(db => db.Set<DeviceToken>().AsNoTracking().Where(d => d.Id == good || d.Id == gone).ToDictionaryAsync(d => d.Id, d => d.IsActive)),
            tokens => !tokens[gone]);
        // The working token must stay active, so only the rejected device is dropped.
        Assert.True(active[good]);
        Assert.False(active[gone]);
    }

    [Fact]
    public async Task Mail_test_send_reaches_the_local_smtp_server()
    {
        // Debian's python3-aiosmtpd on the port the README names, printing what it receives.
        using var smtp = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:2525")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Output lines arrive on another thread, so the builder is locked both when written and
        // when read.
        var received = new System.Text.StringBuilder();
        smtp.OutputDataReceived += (_, e) => { lock (received) received.AppendLine(e.Data); };
        smtp.BeginOutputReadLine();
        try
        {
            // Waits for the SMTP process to start listening before the program sends to it.
            await Task.Delay(1500);
            var client = await FounderClientAsync();
            var accountId = await WithContext(async db =>
            {
                // The account points at the loopback host and the port the process above listens
                // on.
                var account = new Lada.Framework.Data.Domains.Email.EmailAccount { Name = "Local", Host = "127.0.0.1", Port = 2525, FromEmail = "noreply@example.com", IsActive = true };
                db.Add(account);
                await db.SaveChangesAsync();
                return account.Id;
            });

            var answer = JObject.Parse(await (await client.PostAsJsonAsync("/api/EmailAccount/TestSend", new { Id = accountId, ToEmail = "staff@example.com" })).Content.ReadAsStringAsync());
            Assert.Equal(1, (int)answer["Result"]!);
            // Delivery is seen only in the process output, so that output is polled until the
            // recipient appears.
            var output = await Eventually(() => { lock (received) return Task.FromResult(received.ToString()); }, o => o.Contains("staff@example.com"));
            Assert.Contains("MESSAGE FOLLOWS", output);
            Assert.Contains("To: staff@example.com", output);
        }
        finally
        {
            // The SMTP process is killed in finally, so it never outlives the test, whether the
            // test passes or fails.
            smtp.Kill();
        }
    }
}
