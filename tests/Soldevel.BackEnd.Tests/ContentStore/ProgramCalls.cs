using System.Net.Http.Json;
using Lada.Framework.Data.Domains.Identity;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Soldevel.BackEnd.Tests.Startup;

namespace Soldevel.BackEnd.Tests.ContentStore;

/// <summary>
/// What the content store, ads and background job tests call the hosted program with: a
/// Founder's client, the AI assistant's account, JSON in and out.
/// </summary>
public static class ProgramCalls
{
    public const string Password = "Content-Test-9x";

    /// <summary>Makes a Founder of that name and returns a client carrying his token.</summary>
    public static async Task<HttpClient> FounderClientAsync(ProgramHost host, string userName, string phone)
    {
        return (await HostedFounder.LogInAsync(host, userName, phone)).Client;
    }

    /// <summary>An account of the AI assistant: MCP roles only, as tokens and the OAuth sign-in require. Returns its id.</summary>
    public static async Task<int> McpUserAsync(ProgramHost host, string userName, string phone)
    {
        using var scope = host.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<User>>();
        var user = new User { UserName = userName, FullName = "Trợ lý AI", Email = userName + "@example.com", PhoneNumber = phone, CreatedTime = DateTimeOffset.Now };
        Assert.True((await users.CreateAsync(user, Password)).Succeeded);
        Assert.True((await users.AddToRolesAsync(user, ["ContentStore.Search", "ContentStore.Draft"])).Succeeded);
        return user.Id;
    }

    /// <summary>Posts JSON and reads the answer as an object, failing with the body on an error status.</summary>
    public static async Task<JObject> PostAsync(HttpClient client, string url, object body)
    {
        var response = await client.PostAsJsonAsync(url, body);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {text}");
        return JObject.Parse(text);
    }

    public static async Task<JObject> GetAsync(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{url}: {(int)response.StatusCode} {text}");
        return JObject.Parse(text);
    }
}
