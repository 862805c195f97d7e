/*
 * Tests drive the course, section and lesson endpoints of the hosted program over HTTP. Each test
 * logs in as a new Founder and builds its own course, so no test reads another test's records. The
 * helpers create a course, then a section, and return the Id from each JSON reply; later calls
 * pass those ids into lesson and media requests, so creation must come before any read. ReadAsync
 * fails the test on any status other than OK and parses the rest of the body as JSON.
 */
using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;
using Soldevel.BackEnd.Tests.Startup;

namespace Soldevel.BackEnd.Tests.Training;

/// <summary>Courses, their sections and lessons through the real program, as a Founder builds a course.</summary>
[Collection(Soldevel.BackEnd.Tests.Startup.ProgramCollection.Name)]
public class TrainingEndpointTests(ProgramHost host) : IClassFixture<ProgramHost>
{

    private async Task<HttpClient> FounderAsync()
    {
        // The login name is "t" plus the first eight of a Guid's 32 hex digits, for example
        // "t3fa91c0b", so repeated calls against one host get distinct names.
        return (await HostedFounder.LogInAsync(host, "t" + Guid.NewGuid().ToString("N")[..8])).Client;
    }

    private static async Task<JToken> ReadAsync(Task<HttpResponseMessage> request)
    {
        var response = await request;
        var body = await response.Content.ReadAsStringAsync();
        // The status is checked before parsing, so a failed call reports its code and body, such
        // as "400 ...", rather than failing later as a JSON parse error.
        Assert.True(response.StatusCode == HttpStatusCode.OK, $"{(int)response.StatusCode} {body}");
        return JToken.Parse(body);
    }

    private static async Task<int> CourseAsync(HttpClient client, string title)
        => (int)(await ReadAsync(client.PostAsJsonAsync("/api/Course/CreateOrUpdate", new { Title = title, CourseCode = "GN" + Random.Shared.Next(1000, 9999), TotalHours = 12, Status = 1 })))["Id"]!;

    private static async Task<int> SectionAsync(HttpClient client, int courseId, string title)
        => (int)(await ReadAsync(client.PostAsJsonAsync("/api/Section/CreateOrUpdate", new { CourseId = courseId, Title = title, OrderNumber = 1 })))["Id"]!;

    [Fact]
    public async Task A_course_is_created_and_read_back()
    {
        var client = await FounderAsync();
        var id = await CourseAsync(client, "Nghiệp vụ giao nhận");
        var course = await ReadAsync(client.GetAsync($"/api/Course/GetById?id={id}"));
        // Title and hours are compared as one tuple, so a mismatch shows both values together.
        Assert.Equal(("Nghiệp vụ giao nhận", 12), ((string?)course["Title"], (int)course["TotalHours"]!));
    }

    [Fact]
    public async Task A_section_is_listed_under_its_course()
    {
        var client = await FounderAsync();
        var courseId = await CourseAsync(client, "An toàn kho");
        await SectionAsync(client, courseId, "Chương 1: Xếp hàng");
        var sections = await ReadAsync(client.GetAsync($"/api/Section/GetByCourseId?courseId={courseId}"));
        // Single() fails unless exactly one section comes back, so this also checks that the new
        // course had no other sections.
        Assert.Equal("Chương 1: Xếp hàng", (string?)sections.Single()["Title"]);
    }

    [Fact]
    public async Task A_lesson_is_listed_under_its_section()
    {
        var client = await FounderAsync();
        var courseId = await CourseAsync(client, "Nhận hàng");
        var sectionId = await SectionAsync(client, courseId, "Chương 1: Cân kiện");
        // The parsed reply is discarded; the call only has to return OK.
        await ReadAsync(client.PostAsJsonAsync("/api/Lesson/CreateOrUpdate", new { CourseId = courseId, SectionId = sectionId, Title = "Cân và đo kiện", DurationMinutes = 15, OrderNumber = 1 }));
        var lessons = await ReadAsync(client.GetAsync($"/api/Lesson/GetBySectionId?sectionId={sectionId}"));
        Assert.Equal(("Cân và đo kiện", 15), ((string?)lessons.Single()["Title"], (int)lessons.Single()["DurationMinutes"]!));
    }

    /// <summary>A web page is refused as lesson media, since the web root would serve it as a page.</summary>
    [Fact]
    public async Task A_web_page_is_refused_as_lesson_media()
    {
        var client = await FounderAsync();
        var courseId = await CourseAsync(client, "Tài liệu");
        var sectionId = await SectionAsync(client, courseId, "Chương 1: Trang");
        var lessonId = (int)(await ReadAsync(client.PostAsJsonAsync("/api/Lesson/CreateOrUpdate", new { CourseId = courseId, SectionId = sectionId, Title = "Trang bài", OrderNumber = 1 })))["Id"]!;
        // The form field is named "file", and the file gets an .html name with markup content; the
        // u8 literal supplies its UTF-8 bytes.
        using var form = new MultipartFormDataContent { { new ByteArrayContent("<p>Bài học</p>"u8.ToArray()), "file", "bai-hoc.html" } };
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"/api/Lesson/{lessonId}/UploadMedia", form)).StatusCode);
        // An empty media list shows that the refused upload stored nothing, not only that it
        // returned 400.
        Assert.Empty(await ReadAsync(client.GetAsync($"/api/Lesson/{lessonId}/GetMedia")));
    }

    /// <summary>A lesson's deleted photo leaves its detail and its media count.</summary>
    [Fact]
    public async Task A_deleted_media_leaves_the_lesson()
    {
        var client = await FounderAsync();
        var courseId = await CourseAsync(client, "Giao hàng");
        var sectionId = await SectionAsync(client, courseId, "Chương 1: Ảnh");
        var lessonId = (int)(await ReadAsync(client.PostAsJsonAsync("/api/Lesson/CreateOrUpdate", new { CourseId = courseId, SectionId = sectionId, Title = "Ảnh kiện", OrderNumber = 1 })))["Id"]!;
        var mediaIds = new List<int>();
        foreach (var name in new[] { "a.png", "b.png" })
        {
            // Each pass sends the same ten bytes under a different .png name, and each new media
            // Id is kept in upload order.
            using var form = new MultipartFormDataContent { { new ByteArrayContent([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2]), "file", name } };
            mediaIds.Add((int)(await ReadAsync(client.PostAsync($"/api/Lesson/{lessonId}/UploadMedia", form)))["Id"]!);
        }
        // After the first media item is deleted, the detail must list only the second one, and the
        // section listing's MediaCount must fall from 2 to 1.
        await ReadAsync(client.DeleteAsync($"/api/Lesson/DeleteMedia?mediaId={mediaIds[0]}"));
        Assert.Equal(mediaIds[1], (int)(await ReadAsync(client.GetAsync($"/api/Lesson/GetDetail?id={lessonId}")))["MediaItems"]!.Single()["Id"]!);
        Assert.Equal(1, (int)(await ReadAsync(client.GetAsync($"/api/Lesson/GetBySectionId?sectionId={sectionId}"))).Single()["MediaCount"]!);
    }
}
