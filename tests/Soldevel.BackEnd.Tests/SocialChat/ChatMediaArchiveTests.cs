/*
 * Tests one run of ChatMediaArchiveService.ArchivePendingAsync over three image messages. The
 * first points to a platform URL that serves a file, the second to one that answers 404, and the
 * third to a URL under the configured Media.Domain. The test writes Media.RootPath, a temp folder
 * unique to this instance, and Media.Domain as AppConfig rows before the run. It runs the archive
 * twice in separate contexts and then checks the stored paths and URLs and the requests
 * PlatformFiles recorded. Dispose removes the temp folder.
 */
using System.Net;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.AppSettings;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Soldevel.BackEnd.Infrastructures.Caching;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using AppConfigService = Soldevel.BackEnd.Infrastructures.Services.AppConfigService;

namespace Soldevel.BackEnd.Tests.SocialChat;

/// <summary>
/// The archive run downloads a live platform file below Media.RootPath and points the message at
/// our own URL; a dead link is marked once and never fetched again; a link that is already ours
/// only gets its disk path.
/// </summary>
[Collection(PostgresCollection.Name)]
public class ChatMediaArchiveTests(PostgresDatabase database) : IDisposable
{
    /// <summary>
    /// URLs that start with this domain count as already ours and must never be fetched.
    /// </summary>
    private const string MediaDomain = "https://media.test";
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "chat-archive-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// One handler serves both archive runs, so Requests collects the URLs from both.
    /// </summary>
    private readonly PlatformFiles _platform = new();

    [Fact]
    public async Task Live_file_is_stored_dead_link_is_marked_once_own_link_gets_its_path()
    {
        var tag = Guid.NewGuid().ToString("N");
        int live, dead, own;
        using (var context = database.CreateContext())
        {
            // Both keys are upserted, because the shared database may already hold them.
            await SetConfigAsync(context, "Media.RootPath", _root);
            await SetConfigAsync(context, "Media.Domain", MediaDomain);
            var channel = new ChatChannel { Platform = SocialPlatform.Zalo, ExternalChannelId = tag, Name = "OA " + tag, IsActive = true, AssignmentMode = ChatAssignmentMode.Manual };
            await new Repository<ChatChannel>(context).InsertAsync(channel);
            var conversation = new ChatConversation { ChatChannelId = channel.Id, Platform = SocialPlatform.Zalo, ExternalUserId = "u-" + tag, ExternalUserName = "Khách", Status = ChatConversationStatus.New };
            await new Repository<ChatConversation>(context).InsertAsync(conversation);
            // The live URL has no file extension, so the .jpg extension checked later must come
            // from the download rather than from the URL.
            live = await AddImageAsync(context, conversation.Id, $"https://cdn.zalo.test/{tag}/live");
            // This path ends in "dead.jpg", so PlatformFiles answers it with 404.
            dead = await AddImageAsync(context, conversation.Id, $"https://cdn.zalo.test/{tag}/dead.jpg");
            // The expected disk path is the part of this URL after the domain, placed under the
            // root folder.
            own = await AddImageAsync(context, conversation.Id, $"{MediaDomain}/Images/Chat/{tag}.png");
        }

        using (var context = database.CreateContext())
        {
            var result = await Service(context).ArchivePendingAsync();
            // The checks use ">=" because messages left by other tests in the shared database may
            // be counted as well.
            Assert.True(result.Archived >= 1 && result.Gone >= 1 && result.AlreadyOwn >= 1);
        }
        using (var context = database.CreateContext())
        {
            // A second run, so the test can show that the dead link is not requested again.
            await Service(context).ArchivePendingAsync();
        }

        using var check = database.CreateContext();
        var stored = await check.Set<ChatMessage>().SingleAsync(m => m.Id == live);
        Assert.StartsWith(_root, stored.AttachmentSystemPath);
        Assert.EndsWith(".jpg", stored.AttachmentSystemPath);
        Assert.Equal(PlatformFiles.Jpeg, await File.ReadAllBytesAsync(stored.AttachmentSystemPath!));
        // The stored URL is the domain followed by the file's path under the root, with
        // backslashes turned into "/".
        var relative = Path.GetRelativePath(_root, stored.AttachmentSystemPath!).Replace('\\', '/');
        Assert.Equal($"{MediaDomain}/{relative}", stored.AttachmentUrl);

        var gone = await check.Set<ChatMessage>().SingleAsync(m => m.Id == dead);
        Assert.Null(gone.AttachmentSystemPath);
        Assert.NotNull(gone.AttachmentArchiveError);
        // Across both runs the dead link was requested exactly once.
        Assert.Equal(1, _platform.Requests.Count(u => u.EndsWith($"{tag}/dead.jpg")));

        var ours = await check.Set<ChatMessage>().SingleAsync(m => m.Id == own);
        Assert.Equal(Path.Combine(_root, "Images", "Chat", tag + ".png"), ours.AttachmentSystemPath);
        // The own link was never downloaded; it only received its disk path.
        Assert.DoesNotContain(_platform.Requests, u => u.StartsWith(MediaDomain));
    }

    public void Dispose()
    {
        // Removes the folder only if the archive run created it.
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Builds the archive service over one context. The config service has a new cache so it reads
    /// the rows just written, and the image service, video service, media service and archive
    /// service all share one default MediaProcessingSettings.
    /// </summary>
    private ChatMediaArchiveService Service(LadaDbContext context)
    {
        var appConfig = new AppConfigService(new Repository<AppConfig>(context), new MemoryCacheService(new MemoryCache(new MemoryCacheOptions())));
        var settings = Options.Create(new MediaProcessingSettings());
        var media = new UnifiedMediaService(new ImageService(settings, appConfig, null), new VideoService(settings, appConfig, null),
            new Repository<Media>(context), settings, appConfig);
        return new ChatMediaArchiveService(new Repository<ChatMessage>(context), _platform, appConfig, media,
            NullLogger<ChatMediaArchiveService>.Instance, settings);
    }

    private static async Task SetConfigAsync(LadaDbContext context, string key, string value)
    {
        // Updates the key if a row already exists, otherwise adds one, then saves.
        var row = await context.Set<AppConfig>().SingleOrDefaultAsync(c => c.Key == key);
        if (row == null) context.Set<AppConfig>().Add(new AppConfig { Key = key, Value = value });
        else row.Value = value;
        await context.SaveChangesAsync();
    }

    private static async Task<int> AddImageAsync(LadaDbContext context, int conversationId, string url)
    {
        // The incoming image carries only AttachmentUrl, with no AttachmentSystemPath, so it
        // starts out unarchived.
        var message = new ChatMessage
        {
            ConversationId = conversationId, Direction = ChatMessageDirection.Incoming, ContentType = ChatContentType.Image,
            AttachmentUrl = url, SentAt = DateTimeOffset.Now, DeliveryStatus = ChatDeliveryStatus.Delivered
        };
        await new Repository<ChatMessage>(context).InsertAsync(message);
        return message.Id;
    }

    /// <summary>The platform's file host: a path ending in "dead.jpg" is gone, any other is a JPEG.</summary>
    private sealed class PlatformFiles : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// Every live URL serves these bytes, and the stored file is compared with them.
        /// </summary>
        public static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 4];
        public List<string> Requests { get; } = new();

        /// <summary>
        /// disposeHandler is false so disposing one client leaves this shared handler usable by the
        /// next.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var url = request.RequestUri!.ToString();
            // The lock keeps adds to the list from overlapping if requests arrive at the same
            // time.
            lock (Requests) Requests.Add(url);
            // The whole URL string is tested, so only paths ending in "dead.jpg" get a 404.
            if (url.EndsWith("dead.jpg"))
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            var content = new ByteArrayContent(Jpeg);
            content.Headers.ContentType = new("image/jpeg");
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }
    }
}
