/*
 * Registers what the LLM clients need: settings bound from the "Llm" configuration section, a
 * named HttpClient and the client factory as a singleton.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Lada.Framework.Infrastructures.Services.Ai;

public static class LlmServiceCollectionExtensions
{
    /// <summary>The LLM client factory and its named HttpClient (the timeout is per request).</summary>
    public static IServiceCollection AddLlmClients(this IServiceCollection services, IConfiguration? configuration = null)
    {
        // With no configuration passed, BindConfiguration takes the container's IConfiguration.
        if (configuration != null)
            services.Configure<LlmClientSettings>(configuration.GetSection("Llm"));
        else
            services.AddOptions<LlmClientSettings>().BindConfiguration("Llm");
        // The client itself never times out; each call applies its own limit instead.
        services.AddHttpClient(LlmClientFactory.HttpClientName, client => client.Timeout = Timeout.InfiniteTimeSpan);
        services.AddSingleton<ILlmClientFactory, LlmClientFactory>();
        return services;
    }
}
