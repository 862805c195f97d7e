// Stand-in for the Facebook Graph API (graph.facebook.com) as FacebookApiService calls it: token
// exchange, the pages of a user token, page messages (text, image, reaction), webhook subscription,
// image upload, a customer's profile, and a conversation's recent messages, which are the ones the
// page sent to that customer through this stand-in.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OutsideServices;

public static class FacebookGraph
{
    /// <summary>
    /// The queues are held in memory and keyed by recipient id only, so messages sent to the same
    /// id from different pages share one queue, and none of them survive a restart.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConcurrentQueue<JsonObject>> Sent = new();

    public static void MapFacebookGraph(this WebApplication app)
    {
        var graph = app.MapGroup("/graph.facebook.com/{version}");

        graph.MapGet("/oauth/access_token", (HttpRequest request) =>
        {
            var q = request.Query;
            if (string.IsNullOrEmpty(q["client_id"]) || string.IsNullOrEmpty(q["client_secret"]))
                return Error(101, "Missing client_id or client_secret");
            // Neither the code nor a redirect_uri is verified: any non-empty grant that comes with
            // a client id and secret gets a token derived from them.
            string grant = string.IsNullOrEmpty(q["fb_exchange_token"]) ? q["code"].ToString() : q["fb_exchange_token"].ToString();
            if (string.IsNullOrEmpty(grant))
                return Error(100, "Missing code");
            return Results.Json(new { access_token = "EA" + Ids.From("fb-user", q["client_id"], grant), token_type = "bearer", expires_in = 5183944 });
        });

        graph.MapGet("/me/accounts", (HttpRequest request) =>
        {
            var token = Ids.Bearer(request);
            if (string.IsNullOrEmpty(token))
                return Error(190, "An active access token must be used");
            var pageId = Ids.Digits(15, "fb-page", token);
            return Results.Json(new
            {
                data = new[]
                {
                    new
                    {
                        id = pageId,
                        name = "Page " + pageId[^4..],
                        access_token = "EAP" + Ids.From("fb-page-token", pageId, token),
                        category = "Business",
                        picture = new { data = new { url = $"https://graph.facebook.com/{pageId}/picture" } }
                    }
                }
            });
        });

        graph.MapGet("/me/conversations", (HttpRequest request, string? user_id) =>
        {
            if (string.IsNullOrEmpty(Ids.Bearer(request)))
                return Error(190, "An active access token must be used");
            var psid = user_id ?? string.Empty;
            var messages = Sent.TryGetValue(psid, out var queue) ? queue.TakeLast(20).Reverse().ToArray() : [];
            return Results.Json(new
            {
                data = new[]
                {
                    new
                    {
                        id = "t_" + Ids.From("fb-thread", psid),
                        participants = new { data = new[] { new { id = psid, name = ProfileName(psid) } } },
                        messages = new { data = messages }
                    }
                }
            });
        });

        graph.MapPost("/{pageId}/messages", async (HttpRequest request, string pageId) =>
        {
            if (string.IsNullOrEmpty(Ids.Bearer(request)))
                return Error(190, "An active access token must be used");
            var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject;
            var psid = (string?)body?["recipient"]?["id"];
            if (string.IsNullOrEmpty(psid))
                return Error(100, "The parameter recipient is required");
            if (body?["sender_action"] is not null)
                return Results.Json(new { recipient_id = psid });
            var messageId = "m_" + Ids.Next("fb-message", pageId, psid, body?["message"]?.ToJsonString());
            var attachment = body?["message"]?["attachment"];
            var url = (string?)attachment?["payload"]?["url"];
            var record = new JsonObject
            {
                ["id"] = messageId,
                ["message"] = (string?)body?["message"]?["text"] ?? string.Empty,
                ["from"] = new JsonObject { ["id"] = pageId },
                ["created_time"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss+0000"),
            };
            // Every attachment is recorded as image/jpeg with the payload's url, whatever its real
            // type.
            if (attachment is not null)
                record["attachments"] = new JsonObject
                {
                    ["data"] = new JsonArray(new JsonObject { ["mime_type"] = "image/jpeg", ["image_data"] = new JsonObject { ["url"] = url } })
                };
            Sent.GetOrAdd(psid, _ => new()).Enqueue(record);
            return Results.Json(new { recipient_id = psid, message_id = messageId });
        });

        graph.MapPost("/{pageId}/subscribed_apps", (HttpRequest request, string pageId, string? subscribed_fields) =>
            string.IsNullOrEmpty(Ids.Bearer(request)) ? Error(190, "An active access token must be used")
            : string.IsNullOrEmpty(subscribed_fields) ? Error(100, "subscribed_fields is required")
            : Results.Json(new { success = true }));

        graph.MapPost("/{pageId}/message_attachments", async (HttpRequest request, string pageId) =>
        {
            var form = await request.ReadFormAsync();
            var file = form.Files["filedata"];
            if (file is null || file.Length == 0)
                return Error(100, "filedata is required");
            using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            return Results.Json(new { attachment_id = Ids.Digits(16, "fb-attachment", pageId, Convert.ToBase64String(stream.ToArray())) });
        });

        // Any id, with any non-empty token, gets a made-up profile, and an unknown user never
        // gives an error.
        graph.MapGet("/{psid}", (HttpRequest request, string psid) =>
        {
            if (string.IsNullOrEmpty(Ids.Bearer(request)))
                return Error(190, "An active access token must be used");
            var name = ProfileName(psid);
            return Results.Json(new
            {
                id = psid,
                name,
                first_name = name.Split(' ')[0],
                last_name = name.Split(' ')[1],
                profile_pic = $"https://graph.facebook.com/{psid}/picture"
            });
        });
    }

    private static string ProfileName(string psid) => "Khách " + (psid.Length > 4 ? psid[^4..] : psid);

    private static IResult Error(int code, string message)
        => Results.Json(new { error = new { message, type = "OAuthException", code, error_subcode = 0 } }, statusCode: 400);
}
