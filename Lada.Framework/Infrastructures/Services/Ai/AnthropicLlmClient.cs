using System.Text.Json.Nodes;

namespace Lada.Framework.Infrastructures.Services.Ai;

/// <summary>Anthropic's Messages API (POST {BaseUrl}/v1/messages).</summary>
public sealed class AnthropicLlmClient : ILlmClient
{
    private readonly HttpClient _http;
    private readonly LlmEndpoint _endpoint;
    private readonly LlmClientSettings _settings;

    public AnthropicLlmClient(HttpClient http, LlmEndpoint endpoint, LlmClientSettings settings)
    {
        _http = http;
        _endpoint = endpoint;
        _settings = settings;
    }

    public async Task<LlmResult> CompleteAsync(LlmRequest request, CancellationToken cancellationToken = default)
    {
        var body = new JsonObject
        {
            ["model"] = request.Model,
            ["max_tokens"] = request.MaxTokens,
            ["messages"] = new JsonArray(request.Messages.Select(ToMessage).ToArray<JsonNode?>()),
        };
        if (!string.IsNullOrEmpty(request.System)) body["system"] = request.System;
        if (request.Temperature is { } temperature) body["temperature"] = temperature;
        if (!string.IsNullOrEmpty(request.Effort)) body["output_config"] = new JsonObject { ["effort"] = request.Effort };
        if (request.OutputSchema is { } schema)
        {
            var config = body["output_config"] as JsonObject ?? new JsonObject();
            config["format"] = new JsonObject { ["type"] = "json_schema", ["schema"] = JsonNode.Parse(schema.Json) };
            body["output_config"] = config;
        }

        var baseUrl = _endpoint.BaseUrl.TrimEnd('/');
        var url = baseUrl.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
            ? baseUrl + "/messages"
            : LlmHttp.Combine(baseUrl, "v1/messages");
        using var message = new HttpRequestMessage(HttpMethod.Post, url) { Content = LlmHttp.Json(body) };
        message.Headers.Add("x-api-key", _endpoint.ApiKey);
        message.Headers.Add("anthropic-version", _settings.AnthropicVersion);

        var timeout = request.Timeout ?? TimeSpan.FromSeconds(_settings.DefaultTimeoutSeconds);
        var json = await LlmHttp.PostAsync(_http, message, timeout, cancellationToken);

        var text = string.Concat((json["content"] as JsonArray ?? new JsonArray())
            .Where(c => (string?)c?["type"] == "text")
            .Select(c => (string?)c?["text"] ?? string.Empty));
        var usage = json["usage"];
        return new LlmResult
        {
            Text = text,
            Model = (string?)json["model"] ?? request.Model,
            Stop = (string?)json["stop_reason"] switch
            {
                "end_turn" => LlmStopKind.EndTurn,
                "max_tokens" => LlmStopKind.MaxTokens,
                "stop_sequence" => LlmStopKind.StopSequence,
                "tool_use" => LlmStopKind.ToolUse,
                "refusal" => LlmStopKind.Refusal,
                _ => LlmStopKind.Other,
            },
            InputTokens = (int?)usage?["input_tokens"],
            OutputTokens = (int?)usage?["output_tokens"],
            CacheReadInputTokens = (int?)usage?["cache_read_input_tokens"],
        };
    }

    private static JsonNode ToMessage(LlmMessage message) => new JsonObject
    {
        ["role"] = message.Role == LlmRole.Assistant ? "assistant" : "user",
        ["content"] = new JsonArray(message.Parts.Select(ToPart).ToArray<JsonNode?>()),
    };

    private static JsonNode ToPart(LlmContentPart part) => part switch
    {
        LlmTextPart t => new JsonObject { ["type"] = "text", ["text"] = t.Text },
        LlmImagePart i => new JsonObject
        {
            ["type"] = "image",
            ["source"] = new JsonObject
            {
                ["type"] = "base64", ["media_type"] = i.MimeType, ["data"] = Convert.ToBase64String(i.Data),
            },
        },
        LlmDocumentPart d => new JsonObject
        {
            ["type"] = "document",
            ["title"] = d.FileName,
            ["source"] = new JsonObject
            {
                ["type"] = "base64", ["media_type"] = d.MimeType, ["data"] = Convert.ToBase64String(d.Data),
            },
        },
        _ => throw new LlmException(LlmErrorKind.BadRequest, $"phần nội dung {part.GetType().Name} chưa hỗ trợ"),
    };
}
