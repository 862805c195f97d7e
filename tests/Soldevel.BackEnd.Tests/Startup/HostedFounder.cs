/*
 * Makes a Founder on the hosted program and signs him in, and reads answers that must succeed.
 * LogInAsync creates the user and goes through SignInAsync, whose login answer passes through
 * ReadAsync, so a failed login fails the test with its status, request URI and body.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Lada.Framework.Data.Domains.Identity;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Soldevel.BackEnd.Infrastructures.Startup;

namespace Soldevel.BackEnd.Tests.Startup;

/// <summary>A Founder made on a hosted program, logged in; and reading an answer that must succeed.</summary>
public static class HostedFounder
{
    private const string Password = "Founder-Test-9x";

    public static async Task<(HttpClient Client, int UserId)> LogInAsync(ProgramHost host, string userName, string? phone = null)
    {
        // A random eight-digit tail after 09 gives a ten-digit phone such as 0912345678, so
        // Founders made in one run are unlikely to share a phone number.
        phone ??= "09" + Random.Shared.Next(10000000, 99999999);
        var created = await FounderBootstrap.CreateFounderAsync(host.Services, userName, userName + "@example.com", phone, Password);
        // The failure message lists the descriptions of the creation errors.
        Assert.True(created.Succeeded, string.Join("; ", created.Errors.Select(e => e.Description)));
        var client = await SignInAsync(host, userName, Password);
        using var scope = host.Services.CreateScope();
        // The id is read back by user name, since the creation result carries only success and
        // errors.
        var user = await scope.ServiceProvider.GetRequiredService<UserManager<User>>().FindByNameAsync(userName);
        return (client, user!.Id);
    }

    /// <summary>A client carrying the token of a user that exists.</summary>
    public static async Task<HttpClient> SignInAsync(ProgramHost host, string userName, string password)
    {
        var client = host.CreateClient();
        var login = await ReadAsync(await client.PostAsJsonAsync("/api/Account/Login", new { UserName = userName, Password = password, DeviceId = "test" }));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string?)login["Token"]);
        return client;
    }

    public static async Task<JToken> ReadAsync(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        // The message holds the status, the request URI and the body, so a failing call shows
        // which endpoint failed and why.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {body}");
        return JToken.Parse(body);
    }

    /// <summary>
    /// Up to 50 rows from the start, a wider page than the 10 that the other search bodies ask for.
    /// </summary>
    public static object Search(object predicate) => new { Pagination = new { Start = 0, Number = 50 }, Search = new { PredicateObject = predicate } };
}
