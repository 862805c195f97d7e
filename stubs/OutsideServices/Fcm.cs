// Stand-in for Firebase Cloud Messaging HTTP v1 (fcm.googleapis.com) as PushNotificationService
// calls it: one message to one device token. A signed-in request gets the message's name, made
// from the project, the token and the message; a token that is not a device token is UNREGISTERED.
using System.Text.Json.Nodes;

namespace OutsideServices;

public static class Fcm
{
    public static void MapFcm(this WebApplication app)
    {
        app.MapPost("/fcm.googleapis.com/v1/projects/{projectId}/messages:send", async (HttpRequest request, string projectId) =>
        {
            if (string.IsNullOrEmpty(Ids.Bearer(request)))
                return Results.Json(new { error = new { code = 401, status = "UNAUTHENTICATED" } }, statusCode: 401);
            var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
            var token = (string?)body?["message"]?["token"];
            if (string.IsNullOrWhiteSpace(token) || token.Contains(' '))
                return Results.Json(new { error = new { code = 404, status = "NOT_FOUND", details = new[] { new { errorCode = "UNREGISTERED" } } } }, statusCode: 404);
            return Results.Json(new { name = $"projects/{projectId}/messages/{Ids.Next("fcm", projectId, token, body!.ToJsonString())}" });
        });
    }
}
