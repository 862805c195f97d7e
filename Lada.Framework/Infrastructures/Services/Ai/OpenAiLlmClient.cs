/*
 * Sends an LlmRequest to an OpenAI-style chat completions endpoint and maps the reply to an
 * LlmResult. CompleteAsync builds the JSON body (the system prompt first, then each message with
 * its parts converted by ToPart, then the optional temperature, effort and schema). It posts the
 * body through LlmHttp with the endpoint's key as a bearer token, under a per-call timeout. It
 * then reads the first choice's text, its stop reason and the token usage.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace Lada.Framework.Infrastructures.Services.Ai;

/// <summary>The OpenAI chat completions format (POST {BaseUrl}/chat/completions), also served by Gemini and compatible hosts.</summary>
public sealed class OpenAiLlmClient : ILlmClient
{
    private readonly HttpClient _http;
    private readonly LlmEndpoint _endpoint;
    private readonly LlmClientSettings _settings;

    public OpenAiLlmClient(HttpClient http, LlmEndpoint endpoint, LlmClientSettings settings)
    {
        _http = http;
        _endpoint = endpoint;
        _settings = settings;
    }

    public async Task<LlmResult> CompleteAsync(LlmRequest request, CancellationToken cancellationToken = default)
    {
        var messages = new JsonArray();
        // This format has no separate system field, so a non-empty system prompt becomes a leading
        // message with role "system".
        if (!string.IsNullOrEmpty(request.System))
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = request.System });
        foreach (var message in request.Messages)
        {
            messages.Add(new JsonObject
            {
                ["role"] = message.Role == LlmRole.Assistant ? "assistant" : "user",
                ["content"] = new JsonArray(message.Parts.Select(ToPart).ToArray<JsonNode?>()),
            });
        }

        var body = new JsonObject
        {
            ["model"] = request.Model,
            ["messages"] = messages,
            ["max_completion_tokens"] = request.MaxTokens,
        };
        // Temperature and reasoning effort are only sent when set, so the provider's defaults
        // apply otherwise.
        if (request.Temperature is { } temperature) body["temperature"] = temperature;
        if (!string.IsNullOrEmpty(request.Effort)) body["reasoning_effort"] = request.Effort;
        if (request.OutputSchema is { } schema)
        {
            body["response_format"] = new JsonObject
            {
                ["type"] = "json_schema",
                ["json_schema"] = new JsonObject
                {
                    ["name"] = schema.Name, ["strict"] = true, ["schema"] = JsonNode.Parse(schema.Json),
                },
            };
        }

        using var httpMessage = new HttpRequestMessage(HttpMethod.Post, LlmHttp.Combine(_endpoint.BaseUrl, "chat/completions"))
        {
            Content = LlmHttp.Json(body),
        };
        httpMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _endpoint.ApiKey);

        // When the request gives no timeout, the settings' DefaultTimeoutSeconds applies.
        var timeout = request.Timeout ?? TimeSpan.FromSeconds(_settings.DefaultTimeoutSeconds);
        var json = await LlmHttp.PostAsync(_http, httpMessage, timeout, cancellationToken);

        // Only the first choice is read. With no choices, Text is empty and Stop falls through to
        // Other.
        var choice = (json["choices"] as JsonArray)?.FirstOrDefault();
        var answer = choice?["message"];
        var refusal = (string?)answer?["refusal"];
        var usage = json["usage"];
        return new LlmResult
        {
            Text = (string?)answer?["content"] ?? string.Empty,
            Model = (string?)json["model"] ?? request.Model,
            Stop = !string.IsNullOrEmpty(refusal)
                ? LlmStopKind.Refusal
                : (string?)choice?["finish_reason"] switch
                {
                    "stop" => LlmStopKind.EndTurn,
                    "length" => LlmStopKind.MaxTokens,
                    "tool_calls" => LlmStopKind.ToolUse,
                    "content_filter" => LlmStopKind.Refusal,
                    _ => LlmStopKind.Other,
                },
            InputTokens = (int?)usage?["prompt_tokens"],
            OutputTokens = (int?)usage?["completion_tokens"],
            CacheReadInputTokens = (int?)usage?["prompt_tokens_details"]?["cached_tokens"],
        };
    }

    /// <summary>
    /// Images and documents are sent inline as base64 data URLs; for example, a PNG becomes
    /// "data:image/png;base64,…". An unknown part type throws BadRequest while the body is being
    /// built, so no HTTP call is made.
    /// </summary>
    private static JsonNode ToPart(LlmContentPart part) => part switch
    {
        LlmTextPart t => new JsonObject { ["type"] = "text", ["text"] = t.Text },
        LlmImagePart i => new JsonObject
        {
            ["type"] = "image_url",
            ["image_url"] = new JsonObject { ["url"] = $"data:{i.MimeType};base64,{Convert.ToBase64String(i.Data)}" },
        },
        LlmDocumentPart d => new JsonObject
        {
            ["type"] = "file",
            ["file"] = new JsonObject
            {
                ["filename"] = d.FileName, ["file_data"] = $"data:{d.MimeType};base64,{Convert.ToBase64String(d.Data)}",
            },
        },
        _ => throw new LlmException(LlmErrorKind.BadRequest, $"phần nội dung {part.GetType().Name} chưa hỗ trợ"),
    };
}
