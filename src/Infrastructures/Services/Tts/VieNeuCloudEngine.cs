using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.Tts;

/// <summary>
///     Client of the VieNeu speech service through the named client <c>VieNeu</c>: POST
///     {VieNeu:BaseUrl}/v1/tts with the text, voice and model, the key VieNeu:ApiKey as a bearer
///     token; the answer is the WAV audio. Without a base address the engine is not configured.
/// </summary>
public sealed class VieNeuCloudEngine(IHttpClientFactory httpClientFactory, IConfiguration configuration) : ITtsEngine
{
    public const string HttpClientName = "VieNeu";

    private string BaseUrl => configuration["VieNeu:BaseUrl"] ?? string.Empty;
    private string Voice => configuration["VieNeu:Voice"] ?? string.Empty;
    private string Model => configuration["VieNeu:Model"] ?? string.Empty;

    public bool IsConfigured => !string.IsNullOrWhiteSpace(BaseUrl);

    /// <summary>Changes whenever the produced audio would, so cached files never mix voices or models.</summary>
    public string CacheKey => $"vieneu-{Voice}-{Model}";

    public string FileExtension => "wav";

    public Task<TtsSynthesis> SynthesizeAsync(string text, CancellationToken cancellationToken)
        => SynthesizeAsync(httpClientFactory.CreateClient(HttpClientName), BaseUrl, configuration["VieNeu:ApiKey"], Voice, Model, text, cancellationToken);

    /// <summary>One synthesis call to a VieNeu server (cloud or self-hosted); its answers mapped to <see cref="TtsFailure"/>.</summary>
    public static async Task<TtsSynthesis> SynthesizeAsync(HttpClient client, string baseUrl, string? apiKey, string voice,
        string model, string text, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(text))
            return TtsSynthesis.Fail(TtsFailure.Rejected, "Câu rỗng.");
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/v1/tts")
        {
            Content = JsonContent.Create(new { text, voice, model })
        };
        if (!string.IsNullOrEmpty(apiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        try
        {
            using var response = await client.SendAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode)
                return TtsSynthesis.Success(await response.Content.ReadAsByteArrayAsync(cancellationToken));
            var message = await response.Content.ReadAsStringAsync(cancellationToken);
            var retryAfter = response.Headers.RetryAfter?.Delta;
            return response.StatusCode switch
            {
                HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity => TtsSynthesis.Fail(TtsFailure.Rejected, message),
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => TtsSynthesis.Fail(TtsFailure.Unauthorized, message),
                HttpStatusCode.PaymentRequired => TtsSynthesis.Fail(TtsFailure.QuotaExhausted, message, retryAfter),
                HttpStatusCode.TooManyRequests => TtsSynthesis.Fail(TtsFailure.RateLimited, message, retryAfter),
                _ => TtsSynthesis.Fail(TtsFailure.Unavailable, $"VieNeu trả về {(int)response.StatusCode}: {message}"),
            };
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return TtsSynthesis.Fail(TtsFailure.Timeout, "VieNeu không trả lời kịp.");
        }
        catch (HttpRequestException exception)
        {
            return TtsSynthesis.Fail(TtsFailure.Unavailable, "Không kết nối được VieNeu: " + exception.Message);
        }
    }
}
