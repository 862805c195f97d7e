/*
 * Calls the CMS, redirect and search console endpoints of the hosted program, each test signed in
 * under its own name through HostedFounder.LogInAsync. Posts, categories, tags, script configs,
 * redirects, products, topics and goods category configs are sent to their CreateOrUpdate
 * endpoints and read back through search, get-by-id or autocomplete endpoints. The search console
 * tests also write SearchUrl and SearchMetricDaily rows directly into LadaDbContext. Two tests
 * undo what others would see: the SEO.BaseUrl config is deleted in a finally block, and the
 * sitemap URL added for the redirect check is removed afterwards.
 */
using System.Net.Http.Json;
using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.Extensions.DependencyInjection;
using Soldevel.BackEnd.Tests.Startup;
using static Soldevel.BackEnd.Tests.Startup.HostedFounder;

namespace Soldevel.BackEnd.Tests.Cms;

/// <summary>The CMS and search engine screens through the real program.</summary>
[Collection(Soldevel.BackEnd.Tests.Startup.ProgramCollection.Name)]
public class CmsEndpointTests(ProgramHost host) : IClassFixture<ProgramHost>
{
    [Fact]
    public async Task A_post_in_a_category_gets_its_url_record_and_tags()
    {
        // A login name used by no other test keeps the rows made here apart from the rows other
        // tests make.
        var (client, _) = await LogInAsync(host, "cms.post");
        var category = await ReadAsync(await client.PostAsJsonAsync("/api/Category/CreateOrUpdate", new { Name = "Tin vận tải", ContentType = 1 }));
        // GetTree filtered by keyword and content type lists the new category, matched by part of
        // its name.
        Assert.Contains("Tin vận tải", (await ReadAsync(await client.GetAsync("/api/Category/GetTree?keyword=vận tải&contentType=1"))).ToString());

        // The post is linked to the category by its Id alone, and its tag is given only by Name.
        await ReadAsync(await client.PostAsJsonAsync("/api/Post/CreateOrUpdate", new
        {
            Title = "Giá cước dịp Tết", ShortDescription = "Bảng giá mới", Description = "<p>Giá mới</p>",
            PostCategoryModels = new[] { new { Id = (int)category["Id"]! } }, Tags = new[] { new { Name = "cước tết" } }
        }));
        // The title appears in no other test, so the keyword search returns exactly this post.
        var post = Assert.Single((await ReadAsync(await client.PostAsJsonAsync("/api/Post/Search", Search(new { Keyword = "Giá cước dịp Tết" }))))["Items"]!);
        var slug = (string)post["Slug"]!;
        // The slug is the title without diacritics, lower-cased and joined with hyphens: "Giá cước
        // dịp Tết" gives "gia-cuoc-dip-tet". Contains is used because repeated titles get longer
        // slugs, as the next test shows.
        Assert.Contains("gia-cuoc-dip-tet", slug);
        // The tag named on the post is created with it and is found by autocomplete on its first
        // word.
        Assert.Contains("cước tết", (await ReadAsync(await client.GetAsync("/api/Tag/Autocomplete?keyword=cước"))).ToString());
        var records = (await ReadAsync(await client.PostAsJsonAsync("/api/UrlRecord/search", Search(new { Keyword = "gia-cuoc-dip-tet" }))))["Items"]!;
        // The url record is matched on the post's exact slug, and its EntityName is "Post".
        var record = Assert.Single(records, r => (string?)r["Slug"] == slug);
        Assert.Equal("Post", (string?)record["EntityName"]);
    }

    [Fact]
    public async Task Three_posts_of_one_title_get_three_addresses()
    {
        var (client, _) = await LogInAsync(host, "cms.same-title");
        // Three separate creates with no Id send the same title, so three posts are made.
        for (var i = 0; i < 3; i++)
            await ReadAsync(await client.PostAsJsonAsync("/api/Post/CreateOrUpdate", new { Title = "Lịch chạy xe cuối tuần", ShortDescription = "Lịch mới", Description = "<p>Lịch mới</p>" }));

        var posts = (await ReadAsync(await client.PostAsJsonAsync("/api/Post/Search", Search(new { Keyword = "Lịch chạy xe cuối tuần" }))))["Items"]!;
        var slugs = posts.Where(p => (string?)p["Title"] == "Lịch chạy xe cuối tuần").Select(p => (string?)p["Slug"]).ToList();
        // The count of 3 and the distinct count of 3 together mean each post got its own slug.
        Assert.Equal((3, 3), (slugs.Count, slugs.Distinct().Count()));
    }

    [Fact]
    public async Task A_script_config_is_created_then_updated()
    {
        var (client, _) = await LogInAsync(host, "cms.script");
        var created = await ReadAsync(await client.PostAsJsonAsync("/api/ScriptConfig/CreateOrUpdate", new
        { Name = "Đo lượt xem", ScriptContent = "<script>track()</script>", Position = 1, Description = "Theo dõi" }));
        // The whole response is the failure message, so the reason for a refusal shows up when the
        // Id check fails.
        Assert.True((int)created["Id"]! > 0, created.ToString());
        // Sending the created Id turns the call into an update. Description is left out, and the
        // name, content and position change.
        await ReadAsync(await client.PostAsJsonAsync("/api/ScriptConfig/CreateOrUpdate", new
        { Id = (int)created["Id"]!, Name = "Đo lượt xem 2", ScriptContent = "<script>track(2)</script>", Position = 2 }));

        // The keyword also matches the new name "Đo lượt xem 2", so a single item shows the second
        // call changed the record rather than adding one.
        var script = Assert.Single((await ReadAsync(await client.PostAsJsonAsync("/api/ScriptConfig/Search", Search(new { Keyword = "Đo lượt xem" }))))["Items"]!);
        Assert.Equal("<script>track(2)</script>", (string?)script["ScriptContent"]);
        Assert.Equal(2, (int)script["Position"]!);
    }

    [Fact]
    public async Task A_redirect_is_listed_by_its_old_path()
    {
        var (client, _) = await LogInAsync(host, "cms.redirect");
        await ReadAsync(await client.PostAsJsonAsync("/api/url-redirect/create-or-update", new { FromPath = "/tin-cu-2025", ToUrl = "/tin-moi-2026", StatusCode = 301 }));
        var redirect = Assert.Single((await ReadAsync(await client.PostAsJsonAsync("/api/url-redirect/search", Search(new { Keyword = "tin-cu-2025" }))))["Items"]!);
        Assert.Equal("/tin-moi-2026", (string?)redirect["ToUrl"]);
        // canManage is true for this signed-in user.
        Assert.True((bool)(await ReadAsync(await client.GetAsync("/api/url-redirect/nav-permissions")))["canManage"]!);
    }

    [Fact]
    public async Task A_redirect_off_the_site_keeps_its_whole_address()
    {
        var (client, _) = await LogInAsync(host, "cms.redirect.off");
        // A 302 rule to another site.
        var saved = await ReadAsync(await client.PostAsJsonAsync("/api/url-redirect/create-or-update", new { FromPath = "/lien-he-zalo", ToUrl = "https://zalo.me/soldevel", StatusCode = 302, IsEnabled = true }));
        // The rule is read back by id through get-by-id.
        var rule = await ReadAsync(await client.GetAsync($"/api/url-redirect/get-by-id?id={(int)saved["Id"]!}"));
        // The full off-site address is kept as it was sent, not cut down to its path.
        Assert.Equal("https://zalo.me/soldevel", (string?)rule["ToUrl"]);
    }

    [Fact]
    public async Task An_off_site_redirect_target_keeps_its_case_and_is_none_of_the_sites_paths()
    {
        var (client, _) = await LogInAsync(host, "cms.redirect.host");
        // The site's address (SEO.BaseUrl) tells the site's own host from another; it goes at the end, as the other tests run without it.
        var site = await ReadAsync(await client.PostAsJsonAsync("/api/AppConfig/CreateOrUpdate", new { Key = "SEO.BaseUrl", Value = "https://soldevel.example.vn/", Description = "Website" }));
        // finally deletes the config even when an assert fails, so the tests that run after this
        // one never see SEO.BaseUrl.
        try
        {
            // Saves one enabled 302 rule and returns the response, which carries Id and Result.
            var save = async (string from, string to) => await ReadAsync(await client.PostAsJsonAsync("/api/url-redirect/create-or-update", new { FromPath = from, ToUrl = to, StatusCode = 302, IsEnabled = true }));
            var video = await save("/video-gioi-thieu", "https://youtu.be/AbC123xYz");
            // The mixed-case path of the off-site target is kept exactly, not lower-cased.
            Assert.Equal("https://youtu.be/AbC123xYz", (string?)(await ReadAsync(await client.GetAsync($"/api/url-redirect/get-by-id?id={(int)video["Id"]!}")))["ToUrl"]);
            // Makes /lien-he-cu a path the site redirects from, which the off-site target below
            // also uses as its path.
            await save("/lien-he-cu", "/lien-he");
            // Each off-site target's path matches a site path: its own FromPath "/soldevel", or
            // the rule above. Both saves still return Result 1, because a path on another host is
            // not one of the site's paths.
            foreach (var saved in new[] { await save("/soldevel", "https://zalo.me/soldevel"), await save("/zalo-lien-he", "https://zalo.me/lien-he-cu") })
                Assert.True((int)saved["Result"]! == 1, saved.ToString());
        }
        finally
        {
            // The config's Id is read from the create response so that exactly that entry is
            // deleted.
            await ReadAsync(await client.DeleteAsync($"/api/AppConfig/Delete?id={(int)site["Id"]!}"));
        }
    }

    [Fact]
    public async Task Without_the_sites_address_a_redirect_to_its_own_page_by_full_url_is_refused()
    {
        var (client, _) = await LogInAsync(host, "cms.redirect.self");
        var saved = await ReadAsync(await client.PostAsJsonAsync("/api/url-redirect/create-or-update", new { FromPath = "/gioi-thieu-moi", ToUrl = "http://localhost/gioi-thieu-moi", StatusCode = 301, IsEnabled = true }));
        // Any Result other than 1 counts as refused, so the test does not depend on which refusal
        // code is used.
        Assert.NotEqual(1, (int)saved["Result"]!);
    }

    [Fact]
    public async Task The_search_console_summary_counts_the_inventory_and_answers_when_it_is_empty()
    {
        var (client, _) = await LogInAsync(host, "cms.console");
        // Reading the summary before any row exists gives 0 URLs and no last sync time, rather
        // than an error.
        var empty = await ReadAsync(await client.GetAsync("/api/search-console/summary"));
        Assert.Equal(0, (int)empty["TotalUrls"]!);
        Assert.Null((DateTimeOffset?)empty["LastInventorySyncAt"]);

        // The time carries a +7 offset, and the summary must return it unchanged.
        var seen = new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.FromHours(7));
        using (var scope = host.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
            // Both FirstSeenAt and LastSeenAt are set to the same time, and the row stays in the
            // inventory after the test.
            context.Add(new SearchUrl { Id = Guid.NewGuid(), Url = "https://example.vn/bang-gia", Path = "/bang-gia", InSitemap = true, FirstSeenAt = seen, LastSeenAt = seen });
            await context.SaveChangesAsync();
        }
        var summary = await ReadAsync(await client.GetAsync("/api/search-console/summary"));
        Assert.Equal(1, (int)summary["TotalUrls"]!);
        // LastInventorySyncAt equals the time set on the only row, offset included.
        Assert.Equal(seen, (DateTimeOffset?)summary["LastInventorySyncAt"]);
        Assert.True((bool)(await ReadAsync(await client.GetAsync("/api/search-console/nav-permissions")))["canView"]!);
    }

    [Fact]
    public async Task A_search_console_url_shows_its_latest_clicks_and_its_enabled_redirect_rule()
    {
        var (client, _) = await LogInAsync(host, "cms.console.urls");
        using var scope = host.Services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
        // The stored path ends with a slash while the rule's FromPath below does not, and the two
        // are still matched. LastSeenAt is left unset.
        var url = new SearchUrl { Id = Guid.NewGuid(), Url = "https://example.vn/tin-cu", Path = "/tin-cu/", InSitemap = true, FirstSeenAt = DateTimeOffset.Now };
        context.Add(url);
        // Two daily page rows for the URL: 3 clicks with 30 impressions, then 5 clicks with 50
        // impressions on the later day.
        context.AddRange(new[] { (1, 3L), (2, 5L) }.Select(d => new SearchMetricDaily
        { Id = Guid.NewGuid(), Engine = SearchEngine.Google, Level = SearchMetricLevel.Page, Date = new DateOnly(2026, 12, d.Item1), Url = url.Url, Clicks = d.Item2, Impressions = 10 * d.Item2 }));
        await context.SaveChangesAsync();
        await ReadAsync(await client.PostAsJsonAsync("/api/url-redirect/create-or-update", new { FromPath = "/tin-cu", ToUrl = "/tin-moi", StatusCode = 301, IsEnabled = true }));

        // The status filter picks URLs that have an enabled redirect rule and are still in the
        // sitemap; this URL is the only one.
        var item = Assert.Single((await ReadAsync(await client.PostAsJsonAsync("/api/search-console/search", Search(new { Status = "redirect-still-in-sitemap" }))))["Items"]!);
        // 5 and 50 are the later day's figures, not the totals of 8 and 80, so the item shows the
        // latest day's clicks and impressions.
        Assert.Equal((5, 50, true), ((int)item["Clicks"]!, (int)item["Impressions"]!, (bool)item["RedirectRuleButStillInSitemap"]!));
        // The summary test starts from an empty inventory.
        context.Remove(url);
        await context.SaveChangesAsync();
    }

    [Fact]
    public async Task A_product_a_topic_and_a_goods_category_config_are_saved_as_sent()
    {
        var (client, _) = await LogInAsync(host, "cms.product");
        // The FAQ payload is a JSON text stored as a string, so it is compared character for
        // character.
        var faq = "{\"items\":[{\"question\":\"Bao lâu?\",\"answer\":\"Trong ngày\"}]}";
        var product = await ReadAsync(await client.PostAsJsonAsync("/api/Product/CreateOrUpdate", new
        { Name = "Chuyển phát hỏa tốc", ShortDescription = "Giao trong ngày", Description = "<p>Nhanh</p>", Blocks = new[] { new { BlockType = 13, Payload = faq, SortOrder = 0 } } }));
        // The product Id token is put straight into the query string, and the single block's
        // Payload must equal the text that was sent.
        Assert.Equal(faq, (string?)Assert.Single((await ReadAsync(await client.GetAsync($"/api/Product/GetById?id={product["Id"]}")))["Blocks"]!)["Payload"]);

        var topic = await ReadAsync(await client.PostAsJsonAsync("/api/Topic/CreateOrUpdate", new { SystemName = "gioi-thieu-cong-ty", Title = "Giới thiệu", Description = "<p>Về chúng tôi</p>" }));
        // IdBySystemName answers with a bare number, which must equal the Id of the topic just
        // created.
        Assert.Equal((int)topic["Id"]!, (int)await ReadAsync(await client.GetAsync("/api/Topic/IdBySystemName?systemName=gioi-thieu-cong-ty")));

        var category = await ReadAsync(await client.PostAsJsonAsync("/api/Category/CreateOrUpdate", new { Name = "Xe máy", ContentType = 5 }));
        await ReadAsync(await client.PostAsJsonAsync("/api/GoodsCategoryConfig/CreateOrUpdate", new
        {
            CategoryId = (int)category["Id"]!, PricingMode = 1,
            Attributes = new[] { new { Name = "Dung tích", Code = "dung-tich", AttributeType = 1, IsPriceAxis = true, Options = new[] { new { Label = "Dưới 50cc" }, new { Label = "Từ 50cc" } } } }
        }));
        var config = await ReadAsync(await client.GetAsync($"/api/GoodsCategoryConfig/GetByCategoryId/{category["Id"]}"));
        // The labels are sorted before comparing, so the order the options come back in does not
        // matter.
        Assert.Equal(["Dưới 50cc", "Từ 50cc"], Assert.Single(config["Attributes"]!)["Options"]!.Select(o => (string?)o["Label"]).Order());
    }
}
