/*
 * Drives the internal news, media and picture endpoints through the hosted program, with one
 * logged-in client per test and each JSON response read back as a token. The tests check that
 * saved blocks reach the reader with scripts stripped, that the share-image migration handles a
 * post whose WebP thumbnail is on disk, that an uploaded PDF is listed on its post, and that
 * uploaded pictures are stored as WebP.
 */
using System.Net.Http.Json;
using ImageMagick;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Soldevel.BackEnd.Tests.Startup;
using static Soldevel.BackEnd.Tests.Startup.HostedFounder;

namespace Soldevel.BackEnd.Tests.InternalNews;

/// <summary>The internal news and media screens through the real program.</summary>
[Collection(Soldevel.BackEnd.Tests.Startup.ProgramCollection.Name)]
public class InternalNewsEndpointTests(ProgramHost host) : IClassFixture<ProgramHost>
{
    /// <summary>
    /// Wraps HTML in the JSON block payload form. For example, "&lt;p&gt;x&lt;/p&gt;" becomes
    /// {"html":"&lt;p&gt;x&lt;/p&gt;"}.
    /// </summary>
    private static string Html(string html) => JsonConvert.SerializeObject(new { html });

    [Fact]
    public async Task A_post_with_text_and_html_blocks_reaches_its_reader_without_scripts()
    {
        var (client, userId) = await LogInAsync(host, "news.editor");
        // The single audience entry targets the logged-in user's id, so the same client can read
        // the post once it is published.
        var post = await ReadAsync(await client.PostAsJsonAsync("/api/InternalNewsAdmin", new
        {
            Title = "Lịch nghỉ Tết", Kind = 1, AudienceScope = 0, NotifyOnPublish = false,
            Audiences = new[] { new { Kind = 5, TargetId = userId } }
        }));
        var id = (int)post["Id"]!;
        var saved = await ReadAsync(await client.PostAsJsonAsync($"/api/InternalNewsAdmin/{id}/blocks", new
        {
            Blocks = new[]
            {
                new { BlockType = 1, Payload = Html("<p>Nghỉ từ 28 Tết.</p>"), SortOrder = 0 },
                new { BlockType = 2, Payload = Html("<p>Lịch trực</p><script>alert(1)</script>"), SortOrder = 1 }
            }
        }));
        // The block save and the publish must each report Result 1 before the reader endpoint is
        // asked for the post.
        Assert.Equal(1, (int)saved["Result"]!);
        Assert.Equal(1, (int)(await ReadAsync(await client.PostAsJsonAsync($"/api/InternalNewsAdmin/{id}/publish", new { })))["Result"]!);

        var blocks = (await ReadAsync(await client.GetAsync($"/api/InternalNews/{id}")))["Blocks"]!.Select(b => (string)b["Payload"]!).ToList();
        Assert.Equal(2, blocks.Count);
        Assert.Contains("Nghỉ từ 28 Tết.", blocks[0]);
        Assert.Contains("Lịch trực", blocks[1]);
        // The second block's script tag must be gone, while its text stays.
        Assert.DoesNotContain(blocks, b => b.Contains("<script"));
    }

    [Fact]
    public async Task The_og_migration_makes_a_share_image_for_a_post_whose_webp_thumbnail_is_on_disk()
    {
        var (client, _) = await LogInAsync(host, "media.og");
        var configuration = host.Services.GetRequiredService<IConfiguration>();
        // A fresh GUID file name keeps runs from colliding. The file goes under the configured
        // media root so that the migration finds it on disk.
        var systemPath = $"og-test/{Guid.NewGuid():N}.webp";
        var file = Path.Combine(Path.GetFullPath(configuration["MediaProcessingSettings:RootPath"]!), systemPath);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        using (var image = new MagickImage(MagickColors.SteelBlue, 400, 300) { Format = MagickFormat.WebP })
            await image.WriteAsync(file);

        // The public URL is the media domain plus the same relative path. A trailing slash on the
        // domain is trimmed so the join has a single slash.
        var thumbnail = configuration["MediaProcessingSettings:Domain"]!.TrimEnd('/') + "/" + systemPath;
        await ReadAsync(await client.PostAsJsonAsync("/api/Post/CreateOrUpdate", new { Title = "Ảnh chia sẻ " + Guid.NewGuid().ToString("N")[..6], Thumbnail = thumbnail }));

        var result = await ReadAsync(await client.PostAsync("/api/OgImageMigration/migrate-posts", null));
        // Exactly one migration item must have this thumbnail as its original URL. If Success is
        // false, the item's JSON is shown.
        var item = Assert.Single(result["Items"]!, i => (string?)i["OriginalUrl"] == thumbnail);
        Assert.True((bool)item["Success"]!, item.ToString());
    }

    [Fact]
    public async Task A_document_is_attached_to_its_post()
    {
        var (client, userId) = await LogInAsync(host, "news.files");
        var post = await ReadAsync(await client.PostAsJsonAsync("/api/InternalNewsAdmin", new
        { Title = "Quy định đồng phục", Kind = 3, AudienceScope = 0, Audiences = new[] { new { Kind = 5, TargetId = userId } } }));
        // A minimal PDF body is sent with the application/pdf content type, together with form
        // fields named file and title.
        var pdf = new ByteArrayContent("%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF\n"u8.ToArray());
        pdf.Headers.ContentType = new("application/pdf");
        await ReadAsync(await client.PostAsync($"/api/InternalNewsFile/{post["Id"]}/upload-document",
            new MultipartFormDataContent { { pdf, "file", "dong-phuc.pdf" }, { new StringContent("Quy định đồng phục"), "title" } }));
        // The post must list exactly one file, and that file's JSON must mention the uploaded
        // name.
        var file = Assert.Single((await ReadAsync(await client.GetAsync($"/api/InternalNewsAdmin/{post["Id"]}")))["Files"]!);
        Assert.Contains("dong-phuc", file.ToString());
    }

    [Fact]
    public async Task An_uploaded_picture_is_stored_as_webp_under_the_media_root()
    {
        var (client, _) = await LogInAsync(host, "media.upload");
        using var png = new MagickImage(MagickColors.Red, 40, 30) { Format = MagickFormat.Png };
        var upload = await ReadAsync(await client.PostAsync("/api/NewMedia/upload-image",
            new MultipartFormDataContent { { new ByteArrayContent(png.ToByteArray()), "file", "do.png" } }));
        var root = Path.GetFullPath(host.Services.GetRequiredService<IConfiguration>()["MediaProcessingSettings:RootPath"]!);
        // The returned data.path is relative to the media root. The stored bytes must decode as
        // WebP and keep the 40-pixel width.
        using (var stored = new MagickImage(Path.Combine(root, (string)upload["data"]!["path"]!)))
        {
            Assert.Equal(MagickFormat.WebP, stored.Format);
            Assert.Equal(40u, stored.Width);
        }

        // The same PNG sent to the general picture endpoint must come back with a .webp URL.
        var picture = await ReadAsync(await client.PostAsync("/api/Picture/UploadGeneralPicture",
            new MultipartFormDataContent { { new ByteArrayContent(png.ToByteArray()), "file", "do.png" } }));
        Assert.EndsWith(".webp", (string)picture["Url"]!);
    }
}
