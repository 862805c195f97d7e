/*
 * Drives the social chat screens through the whole program hosted in-process by ProgramHost. Each
 * test logs in as a freshly made Founder through HostedFounder and calls the HTTP API as a client
 * would. ReadAsync fails the test on any non-success status and returns the parsed JSON, so every
 * call both checks and reads. Data the API cannot make is written straight through a scoped
 * LadaDbContext first. Paths and URLs are checked against the MediaProcessingSettings values in
 * the host's configuration rather than fixed strings.
 */
using System.Net;
using System.Net.Http.Json;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Soldevel.BackEnd.Infrastructures.Jobs;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Soldevel.BackEnd.Tests.Startup;
using static Soldevel.BackEnd.Tests.Startup.HostedFounder;

namespace Soldevel.BackEnd.Tests.SocialChat;

/// <summary>The social chat screens through the real program.</summary>
[Collection(Soldevel.BackEnd.Tests.Startup.ProgramCollection.Name)]
public class SocialChatEndpointTests(ProgramHost host) : IClassFixture<ProgramHost>
{
    /// <summary>
    /// Resolved to an absolute path so it can be compared with the full paths the program returns
    /// and combined with the relative part of a URL.
    /// </summary>
    private string MediaRoot => Path.GetFullPath(host.Services.GetRequiredService<IConfiguration>()["MediaProcessingSettings:RootPath"]!);

    /// <summary>With no Media.RootPath app setting, the image lands in the framework's media root and its URL is served from there.</summary>
    [Fact]
    public async Task A_quick_reply_image_is_stored_under_the_media_root_and_served_from_its_domain()
    {
        // Each test makes its own Founder under a distinct user name, since the host and its
        // database are shared by the whole class.
        var (client, _) = await LogInAsync(host, "chat.quick");
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3, 4 };
        // Field names match the model properties the endpoint binds; the file part carries a .png
        // name, and its bytes are read back from disk below and must be unchanged.
        var form = new MultipartFormDataContent
        {
            { new StringContent("Bảng giá"), "Title" }, { new StringContent("bang-gia"), "Shortcut" },
            { new StringContent("Gửi anh/chị bảng giá mới."), "Content" }, { new ByteArrayContent(png), "File", "bang-gia.png" }
        };
        await ReadAsync(await client.PostAsync("/api/chatquickreply/save-personal", form));

        // Assert.Single means that a search with an empty predicate must return exactly the one
        // reply this new user has just saved.
        var reply = Assert.Single((await ReadAsync(await client.PostAsJsonAsync("/api/chatquickreply/search", Search(new { }))))["Items"]!);
        var url = (string)reply["ImageUrl"]!;
        // TrimEnd avoids a double slash whether or not the configured domain ends in one.
        var domain = host.Services.GetRequiredService<IConfiguration>()["MediaProcessingSettings:Domain"]!.TrimEnd('/');
        Assert.StartsWith(domain + "/Images/Chat/QuickReplies/", url);
        // For a domain of length n, slicing the URL from n + 1 drops the domain and its slash,
        // leaving the file's path relative to the media root; reading that file must give back the
        // uploaded bytes.
        Assert.Equal(png, await File.ReadAllBytesAsync(Path.Combine(MediaRoot, url[(domain.Length + 1)..])));
    }

    /// <summary>Agency photos are found under the same root when Media.RootPath is not set.</summary>
    [Fact]
    public async Task An_agency_photo_is_found_under_the_framework_media_root()
    {
        // The file is written to disk directly, not through the API, so the store has only the
        // stored relative path to find it by.
        var storedPath = $"agency/{Guid.NewGuid():N}.webp";
        var file = Path.Combine(MediaRoot, storedPath);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllBytesAsync(file, [1, 2, 3]);

        using var scope = host.Services.CreateScope();
        var store = scope.ServiceProvider.GetRequiredService<IAgencyMediaFileStore>();
        // For a file that exists, the store answers the full path under the media root.
        Assert.Equal(file, await store.ResolveExistingAsync(storedPath));
    }

    /// <summary>A Messenger webhook not signed with the app secret is refused; Meta's subscribe handshake gets its challenge back.</summary>
    [Fact]
    public async Task A_forged_messenger_webhook_is_refused_and_the_subscribe_handshake_answers()
    {
        var client = host.CreateClient();
        var forged = new HttpRequestMessage(HttpMethod.Post, "/api/socialchat/webhook/facebook") { Content = JsonContent.Create(new { @object = "page", entry = Array.Empty<object>() }) };
        forged.Headers.Add("X-Hub-Signature-256", "sha256=00");
        // A body whose X-Hub-Signature-256 header does not match is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(forged)).StatusCode);
        var token = host.Services.GetRequiredService<IConfiguration>()["SocialChat:Facebook:VerifyToken"];
        // The subscribe handshake returns hub.challenge as the body when hub.verify_token equals
        // the configured token.
        Assert.Equal("ch-4711", await client.GetStringAsync($"/api/socialchat/webhook/facebook?hub.mode=subscribe&hub.verify_token={token}&hub.challenge=ch-4711"));
    }

    [Fact]
    public async Task A_channel_its_staff_conversations_and_presence_are_shown_as_entered()
    {
        var (client, userId) = await LogInAsync(host, "chat.staff");
        var channel = new ChatChannel { Platform = SocialPlatform.Zalo, ExternalChannelId = "oa-minh-an", Name = "OA Minh An", IsActive = true, AssignmentMode = ChatAssignmentMode.Auto };
        ChatConversation conversation;
        using (var scope = host.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<LadaDbContext>();
            context.Add(channel);
            (await context.Users.FindAsync(userId))!.UserType = UserType.Staff;
            // Saved before the conversation is added, so channel.Id already holds the generated
            // key the conversation refers to.
            await context.SaveChangesAsync();
            context.Add(conversation = new ChatConversation { ChatChannelId = channel.Id, Platform = SocialPlatform.Zalo, ExternalUserId = "u-lan", ExternalUserName = "Chị Lan", Status = ChatConversationStatus.New });
            await context.SaveChangesAsync();
        }
        Assert.Contains("OA Minh An", (await ReadAsync(await client.GetAsync("/api/socialchat/channel/all"))).ToString());
        await ReadAsync(await client.PostAsJsonAsync("/api/socialchat/channel/staff", new { ChatChannelId = channel.Id, StaffId = userId }));
        Assert.Contains("chat.staff", (await ReadAsync(await client.GetAsync($"/api/socialchat/channel/{channel.Id}/staff"))).ToString());
        Assert.Contains("Chị Lan", (await ReadAsync(await client.PostAsJsonAsync("/api/socialchat/conversation/search", Search(new { })))).ToString());

        // SelfStatus, note and an end time an hour ahead are sent here and read back below
        // unchanged.
        await ReadAsync(await client.PostAsJsonAsync("/api/socialchat/presence/me", new { StaffId = userId, SelfStatus = 2, Note = "Đang họp", UntilTime = DateTimeOffset.Now.AddHours(1) }));
        var presence = await ReadAsync(await client.GetAsync("/api/socialchat/presence/me"));
        Assert.Equal(2, (int)presence["SelfStatus"]!);
        Assert.Equal("Đang họp", (string?)presence["Note"]);

        // Before any assignment the user has no quality score yet.
        Assert.False((bool)(await ReadAsync(await client.GetAsync("/api/socialchat/quality/my-score")))["item"]!["HasScore"]!);
        // The quality job scores the staff member by the criteria the start added: one assignment kept, none taken back.
        await ReadAsync(await client.PostAsJsonAsync("/api/socialchat/conversation/assign", new { ConversationId = conversation.Id, AssignedStaffId = userId }));
        using (var scope = host.Services.CreateScope())
            await ActivatorUtilities.CreateInstance<ChatQualityRecomputeJob>(scope.ServiceProvider).Execute();
        // Only the reclaim-rate criterion is checked; Single fails if it is missing or listed
        // twice.
        var reclaim = (await ReadAsync(await client.GetAsync("/api/socialchat/quality/my-score")))["item"]!["Criteria"]!.Single(c => (string?)c["CriterionCode"] == "chat.reclaim-rate");
        // One assignment kept out of one and none taken back gives a score of 100 on a sample of
        // 1.
        Assert.Equal((100m, 1), ((decimal)reclaim["Score"]!, (int)reclaim["SampleCount"]!));
        // The same Founder is reported as a manager by the distribution status.
        Assert.True((bool)(await ReadAsync(await client.GetAsync("/api/socialchat/distribution/status")))["isManager"]!);
    }
}
