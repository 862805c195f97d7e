// Stand-in for Zalo's OA OAuth (oauth.zaloapp.com) and Official Account API (openapi.zalo.me) as
// ZaloApiService calls them: token by code or refresh token, messages to followers and anonymous
// customers (text, image, reaction), image upload, a follower's profile and the OA's own details.
using System.Text.Json.Nodes;

namespace OutsideServices;

public static class Zalo
{
    public static void MapZalo(this WebApplication app)
    {
        app.MapPost("/oauth.zaloapp.com/v4/oa/access_token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            // Any non-empty app_id and secret_key are accepted, and any code or refresh token gets
            // a token; Zalo verifies all of them.
            var secret = request.Headers["secret_key"].ToString();
            if (string.IsNullOrEmpty(form["app_id"]) || string.IsNullOrEmpty(secret))
                return Results.Json(new { error = -14014, error_name = "Invalid app", error_description = "app_id or secret_key missing" });
            string grant = form["grant_type"] == "refresh_token" ? form["refresh_token"].ToString() : form["code"].ToString();
            if (string.IsNullOrEmpty(grant))
                return Results.Json(new { error = -14019, error_name = "Invalid grant", error_description = "code or refresh_token missing" });
            return Results.Json(new
            {
                access_token = "zoa-" + Ids.From("zalo-access", form["app_id"], grant),
                refresh_token = "zrf-" + Ids.From("zalo-refresh", form["app_id"], grant),
                expires_in = "90000"
            });
        });

        var oa = app.MapGroup("/openapi.zalo.me");

        // v3.0 messages to followers, v2.0 anonymous messages and reactions: one answer form.
        oa.MapPost("/v3.0/oa/message/cs", Send);
        oa.MapPost("/v2.0/oa/message", Send);

        oa.MapPost("/v2.0/oa/upload/image", async (HttpRequest request) =>
        {
            if (string.IsNullOrEmpty(request.Headers["access_token"]))
                return Results.Json(new { error = -216, message = "Access token is invalid" });
            var form = await request.ReadFormAsync();
            var file = form.Files["file"];
            if (file is null || file.Length == 0)
                return Results.Json(new { error = -201, message = "file is required" });
            using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            return Results.Json(new { error = 0, message = "Success", data = new { attachment_id = Ids.From("zalo-image", Convert.ToBase64String(stream.ToArray())) } });
        });

        oa.MapGet("/v3.0/oa/user/detail", (HttpRequest request, string? data) =>
        {
            if (string.IsNullOrEmpty(request.Headers["access_token"]))
                return Results.Json(new { error = -216, message = "Access token is invalid" });
            var userId = (string?)(data is null ? null : JsonNode.Parse(data))?["user_id"];
            if (string.IsNullOrEmpty(userId))
                return Results.Json(new { error = -201, message = "user_id is required" });
            return Results.Json(new
            {
                error = 0,
                message = "Success",
                data = new { user_id = userId, display_name = "Khách Zalo " + userId[^Math.Min(4, userId.Length)..], avatar = $"https://openapi.zalo.me/avatar/{userId}.jpg" }
            });
        });

        oa.MapGet("/v2.0/oa/getoa", (HttpRequest request) =>
        {
            var token = request.Headers["access_token"].ToString();
            if (string.IsNullOrEmpty(token))
                return Results.Json(new { error = -216, message = "Access token is invalid" });
            var oaId = Ids.Digits(18, "zalo-oa", token);
            return Results.Json(new { error = 0, message = "Success", data = new { oa_id = oaId, name = "OA " + oaId[^4..], avatar = $"https://openapi.zalo.me/oa/{oaId}.jpg" } });
        });
    }

    private static async Task<IResult> Send(HttpRequest request)
    {
        // Only the presence of access_token is checked; Zalo answers -216 to a token it did not
        // issue.
        var token = request.Headers["access_token"].ToString();
        if (string.IsNullOrEmpty(token))
            return Results.Json(new { error = -216, message = "Access token is invalid" });
        var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
        var recipient = body?["recipient"];
        var userId = (string?)recipient?["user_id"] ?? (string?)recipient?["anonymous_id"];
        if (string.IsNullOrEmpty(userId) || (body?["message"] is null && body?["sender_action"] is null))
            return Results.Json(new { error = -201, message = "Parameters are invalid" });
        var messageId = Ids.Next("zalo-message", token, userId, body!.ToJsonString());
        return Results.Json(new { error = 0, message = "Success", data = new { message_id = messageId, user_id = userId } });
    }
}
