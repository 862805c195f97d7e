// Stand-in for Google's OAuth token endpoint (oauth2.googleapis.com/token), a sign-in service, so a
// plain stand-in: a service account's signed assertion (push, search console), an ads
// connection's refresh token or authorization code each get an access token made from what was
// sent; a request missing its client or grant gets Google's error names. At its start it writes a
// service account key file whose token_uri is this endpoint (ServiceAccountKeyPath, by default
// /tmp/soldevel-outside-services/service-account.json), for the program's push and search console
// settings to name; the key is made anew each start and signs for nothing else.
using System.Security.Cryptography;
using System.Text.Json;

namespace OutsideServices;

public static class GoogleOAuth
{
    public const string DefaultKeyPath = "/tmp/soldevel-outside-services/service-account.json";

    public static void MapGoogleOAuth(this WebApplication app)
    {
        app.Lifetime.ApplicationStarted.Register(() => WriteServiceAccountKey(app));

        app.MapPost("/oauth2.googleapis.com/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string grantType = form["grant_type"].ToString();
            switch (grantType)
            {
                case "urn:ietf:params:oauth:grant-type:jwt-bearer":
                    if (string.IsNullOrEmpty(form["assertion"]))
                        return Error("invalid_grant", "assertion missing");
                    return Results.Json(new { access_token = "ya29.sa-" + Ids.From("sa", form["assertion"]), expires_in = 3599, token_type = "Bearer" });
                case "refresh_token" or "authorization_code":
                    if (string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_secret"]))
                        return Error("invalid_client", "The OAuth client was not found.");
                    var grant = grantType == "refresh_token" ? form["refresh_token"].ToString() : form["code"].ToString();
                    if (string.IsNullOrEmpty(grant))
                        return Error("invalid_grant", "Bad Request");
                    return Results.Json(new
                    {
                        access_token = "ya29." + Ids.From("access", form["client_id"], grant),
                        refresh_token = grantType == "authorization_code" ? "1//" + Ids.From("refresh", form["client_id"], grant) : null,
                        expires_in = 3599,
                        token_type = "Bearer"
                    });
                default:
                    return Error("unsupported_grant_type", "Invalid grant_type: " + grantType);
            }
        });
    }

    private static void WriteServiceAccountKey(WebApplication app)
    {
        var path = app.Configuration["ServiceAccountKeyPath"] ?? DefaultKeyPath;
        using var rsa = RSA.Create(2048);
        var key = new
        {
            type = "service_account",
            project_id = "soldevel-local",
            private_key_id = Ids.From("key", path),
            private_key = rsa.ExportPkcs8PrivateKeyPem(),
            client_email = "stand-in@soldevel-local.iam.gserviceaccount.com",
            client_id = Ids.Digits(21, "client", path),
            token_uri = app.Urls.First().TrimEnd('/') + "/oauth2.googleapis.com/token"
        };
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(key));
    }

    private static IResult Error(string error, string description)
        => Results.Json(new { error, error_description = description }, statusCode: 400);
}
