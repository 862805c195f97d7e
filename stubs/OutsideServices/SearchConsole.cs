// Stand-in for Google Search Console (searchconsole.googleapis.com URL inspection, the webmasters
// v3 sitemaps and search analytics on www.googleapis.com) and the Indexing API
// (indexing.googleapis.com), as the SearchEngines clients call them. A page of the inspected site
// is indexed, another is not; a sitemap is known once submitted here, and counts the URLs it held
// when fetched from its address then; analytics rows follow the dimensions and dates asked for; a
// notification is echoed back with its time. Route values keep %2F encoded, so they are unescaped here;
// analytics pages are the site's pages in the sitemaps submitted here, one a day.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace OutsideServices;

public static class SearchConsole
{
    private static readonly ConcurrentDictionary<string, (DateTimeOffset At, string[]? Urls)> Sitemaps = new();
    private static readonly HttpClient Fetcher = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static void MapSearchConsole(this WebApplication app)
    {
        app.MapPost("/searchconsole.googleapis.com/v1/urlInspection/index:inspect", async (HttpRequest request) =>
        {
            // Only the presence of a bearer token is checked, so any value passes; Google answers
            // 401 to a token it did not issue.
            if (string.IsNullOrEmpty(Ids.Bearer(request))) return Unauthenticated();
            var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            var url = (string?)body?["inspectionUrl"] ?? string.Empty;
            var site = (string?)body?["siteUrl"] ?? string.Empty;
            var inSite = site.Length > 0 && url.StartsWith(site, StringComparison.OrdinalIgnoreCase);
            var sitemaps = Sitemaps.Keys.Where(s => site.Length > 0 && s.StartsWith(site, StringComparison.OrdinalIgnoreCase)).ToArray();
            return Results.Json(new
            {
                inspectionResult = new
                {
                    inspectionResultLink = url,
                    indexStatusResult = new
                    {
                        verdict = inSite ? "PASS" : "NEUTRAL",
                        coverageState = inSite ? "Submitted and indexed" : "URL is unknown to Google",
                        indexingState = "INDEXING_ALLOWED",
                        robotsTxtState = "ALLOWED",
                        pageFetchState = inSite ? "SUCCESSFUL" : "PAGE_FETCH_STATE_UNSPECIFIED",
                        lastCrawlTime = inSite ? DateTimeOffset.UtcNow.Date.ToString("yyyy-MM-ddTHH:mm:ssZ") : null,
                        googleCanonical = inSite ? url : null,
                        userCanonical = inSite ? url : null,
                        sitemap = inSite ? sitemaps : []
                    }
                }
            });
        });

        var sites = app.MapGroup("/www.googleapis.com/webmasters/v3/sites/{site}");
        sites.MapPut("/sitemaps/{feedpath}", async (HttpRequest request, string feedpath) =>
        {
            if (string.IsNullOrEmpty(Ids.Bearer(request))) return Unauthenticated();
            feedpath = Uri.UnescapeDataString(feedpath);
            Sitemaps[feedpath] = (DateTimeOffset.UtcNow, await UrlsAsync(feedpath));
            return Results.Text(string.Empty);
        });
        sites.MapGet("/sitemaps/{feedpath}", (HttpRequest request, string feedpath) =>
            string.IsNullOrEmpty(Ids.Bearer(request)) ? Unauthenticated()
            : Sitemaps.TryGetValue(feedpath = Uri.UnescapeDataString(feedpath), out var known) ? Results.Json(Sitemap(feedpath, known))
            : Results.Json(new { error = new { code = 404, message = "Sitemap not found" } }, statusCode: 404));
        sites.MapGet("/sitemaps", (HttpRequest request, string site) =>
            string.IsNullOrEmpty(Ids.Bearer(request)) ? Unauthenticated()
            : Results.Json(new { sitemap = Sitemaps.Where(s => s.Key.StartsWith(Uri.UnescapeDataString(site), StringComparison.OrdinalIgnoreCase)).Select(s => Sitemap(s.Key, s.Value)) }));

        sites.MapPost("/searchAnalytics/query", async (HttpRequest request, string site) =>
        {
            if (string.IsNullOrEmpty(Ids.Bearer(request))) return Unauthenticated();
            site = Uri.UnescapeDataString(site);
            var pages = Sitemaps.Values.SelectMany(m => m.Urls ?? []).Where(u => u.StartsWith(site, StringComparison.OrdinalIgnoreCase)).Distinct().DefaultIfEmpty(site).ToArray();
            var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            var start = DateOnly.TryParse((string?)body?["startDate"], out var s) ? s : DateOnly.FromDateTime(DateTime.Today.AddDays(-7));
            var end = DateOnly.TryParse((string?)body?["endDate"], out var e) ? e : start;
            var dimensions = (body?["dimensions"] as JsonArray)?.Select(d => (string?)d ?? string.Empty).ToArray() ?? [];
            var limit = Math.Clamp((int?)body?["rowLimit"] ?? 1000, 1, 25000);
            var first = Math.Max(0, (int?)body?["startRow"] ?? 0);
            var days = Math.Max(1, end.DayNumber - start.DayNumber + 1);
            // One row per day in the range, whatever dimensions are asked for. Google instead
            // groups rows by the requested dimensions, so asking only for page or query still
            // yields one row per day here. Filters, search type and aggregation type in the body
            // are ignored, and responseAggregationType is always byPage.
            var rows = Enumerable.Range(0, days).Skip(first).Take(limit).Select(i =>
            {
                var day = start.AddDays(i);
                var keys = dimensions.Select(d => d switch
                {
                    "date" => day.ToString("yyyy-MM-dd"),
                    "page" => pages[day.DayNumber % pages.Length],
                    "query" => $"tu khoa {i + 1}",
                    "country" => "vnm",
                    "device" => "MOBILE",
                    _ => d,
                }).ToArray();
                var impressions = 100 + day.DayNumber % 50;
                return new { keys, clicks = impressions / 10, impressions, ctr = 0.1, position = 1 + day.DayNumber % 20 };
            });
            return Results.Json(new { rows, responseAggregationType = "byPage" });
        });

        app.MapPost("/indexing.googleapis.com/v3/urlNotifications:publish", async (HttpRequest request) =>
        {
            if (string.IsNullOrEmpty(Ids.Bearer(request))) return Unauthenticated();
            var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            var url = (string?)body?["url"];
            var type = (string?)body?["type"];
            if (string.IsNullOrEmpty(url) || type is not ("URL_UPDATED" or "URL_DELETED"))
                return Results.Json(new { error = new { code = 400, message = "url and type (URL_UPDATED, URL_DELETED) are required", details = new[] { new { reason = "badRequest" } } } }, statusCode: 400);
            var at = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            var latest = type == "URL_UPDATED" ? "latestUpdate" : "latestRemove";
            return Results.Json(new JsonObject
            {
                ["urlNotificationMetadata"] = new JsonObject
                {
                    ["url"] = url,
                    [latest] = new JsonObject { ["url"] = url, ["type"] = type, ["notifyTime"] = at }
                }
            });
        });
    }

    private static object Sitemap(string path, (DateTimeOffset At, string[]? Urls) known) => new
    {
        path,
        lastSubmitted = known.At.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
        lastDownloaded = known.At.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
        isPending = false,
        errors = "0",
        warnings = "0",
        contents = known.Urls is { } urls ? new[] { new { type = "web", submitted = urls.Length.ToString(), indexed = "0" } } : null
    };

    /// <summary>The &lt;loc&gt; of each &lt;url&gt; entry of the sitemap at its address; null (no figure) when it can't be read as a url set.</summary>
    private static async Task<string[]?> UrlsAsync(string address)
    {
        try
        {
            var root = XDocument.Parse(await Fetcher.GetStringAsync(address)).Root;
            return root?.Name.LocalName == "urlset" ? root.Elements().Where(e => e.Name.LocalName == "url").Select(e => e.Elements().FirstOrDefault(l => l.Name.LocalName == "loc")?.Value.Trim() ?? string.Empty).ToArray() : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException or System.Xml.XmlException)
        {
            return null;
        }
    }

    private static IResult Unauthenticated()
        => Results.Json(new { error = new { code = 401, message = "Request is missing required authentication credential.", status = "UNAUTHENTICATED" } }, statusCode: 401);
}
