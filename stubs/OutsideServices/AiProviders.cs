// Stand-in for the AI providers (Anthropic's Messages API, OpenAI's and Gemini's chat completions
// form, OpenAI's responses, image generation, files and model list), plain: the reply repeats the
// last user text it answers, and where the request asks for JSON by a schema, the reply is a JSON
// value of that schema whose strings carry that text; an image is a pattern drawn from the prompt;
// an uploaded file gets an id made from its content.
using System.Text.Json.Nodes;

namespace OutsideServices;

public static class AiProviders
{
    public static void MapAiProviders(this WebApplication app)
    {
        app.MapPost("/api.anthropic.com/v1/messages", async (HttpRequest request) =>
        {
            if (string.IsNullOrEmpty(request.Headers["x-api-key"]))
                return Results.Json(new { type = "error", error = new { type = "authentication_error", message = "x-api-key header is required" } }, statusCode: 401);
            var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())!;
            var prompt = LastUserText(body["messages"] as JsonArray);
            var schema = body["output_config"]?["format"]?["schema"];
            // Model, max_tokens, tools and stream are ignored: any model name is echoed back, the
            // answer is always one JSON body and never server-sent events, and usage counts
            // whitespace-separated words rather than tokens.
            var text = schema is null ? Reply(prompt) : FromSchema(schema, prompt)?.ToJsonString() ?? "null";
            return Results.Json(new
            {
                id = "msg_" + Ids.Next("anthropic", prompt),
                type = "message",
                role = "assistant",
                model = (string?)body["model"],
                content = new[] { new { type = "text", text } },
                stop_reason = "end_turn",
                usage = new { input_tokens = Words(body.ToJsonString()), output_tokens = Words(text) }
            });
        });

        // The SDK sends its key as a bearer token, other clients as x-api-key; Anthropic takes either.
        app.MapGet("/api.anthropic.com/v1/models", (HttpRequest request) => string.IsNullOrEmpty(request.Headers["x-api-key"]) && string.IsNullOrEmpty(Ids.Bearer(request))
            ? Results.Json(new { type = "error", error = new { type = "authentication_error", message = "x-api-key header is required" } }, statusCode: 401)
            : Results.Json(new
            {
                data = new[] { "stand-in-sonnet", "stand-in-haiku" }.Select(id => new { type = "model", id, display_name = id, created_at = "2025-01-01T00:00:00Z" }),
                has_more = false, first_id = "stand-in-sonnet", last_id = "stand-in-haiku"
            }));

        foreach (var prefix in new[] { "/api.openai.com/v1", "/generativelanguage.googleapis.com/v1beta/openai" })
        {
            app.MapPost(prefix + "/chat/completions", async (HttpRequest request) =>
            {
                if (string.IsNullOrEmpty(Ids.Bearer(request)))
                    return Results.Json(new { error = new { message = "Missing bearer key", type = "invalid_request_error" } }, statusCode: 401);
                var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())!;
                var prompt = LastUserText(body["messages"] as JsonArray);
                var schema = body["response_format"]?["json_schema"]?["schema"];
                var text = schema is null ? Reply(prompt) : FromSchema(schema, prompt)?.ToJsonString() ?? "null";
                return Results.Json(new
                {
                    id = "chatcmpl-" + Ids.Next("openai", prompt),
                    @object = "chat.completion",
                    model = (string?)body["model"],
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = text }, finish_reason = "stop" } },
                    usage = new { prompt_tokens = Words(body.ToJsonString()), completion_tokens = Words(text) }
                });
            });
            app.MapPost(prefix + "/responses", async (HttpRequest request) =>
            {
                if (string.IsNullOrEmpty(Ids.Bearer(request)))
                    return Results.Json(new { error = new { message = "Missing bearer key" } }, statusCode: 401);
                var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
                // Only input sent as a list of messages with input_text parts is read, so a plain
                // string input, which the Responses API accepts, gives an empty prompt; an
                // image_generation_call item is always returned, even when no image tool was asked
                // for.
                var prompt = string.Join("\n", (body?["input"] as JsonArray ?? []).SelectMany(m => m?["content"] as JsonArray ?? [])
                    .Where(c => (string?)c?["type"] == "input_text").Select(c => (string?)c?["text"]));
                return Results.Json(new
                {
                    id = "resp_" + Ids.Next("responses", prompt),
                    model = (string?)body?["model"],
                    output = new object[]
                    {
                        new { type = "image_generation_call", result = Convert.ToBase64String(BankQr.Pattern(Ids.Seed(prompt))) },
                        new { type = "message", content = new[] { new { type = "output_text", text = Reply(prompt) } } }
                    }
                });
            });
            app.MapPost(prefix + "/images/generations", async (HttpRequest request) =>
            {
                if (string.IsNullOrEmpty(Ids.Bearer(request)))
                    return Results.Json(new { error = new { message = "Missing bearer key" } }, statusCode: 401);
                var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync());
                var prompt = (string?)body?["prompt"] ?? string.Empty;
                // Size, n and model are ignored, so exactly one 200-pixel square PNG always comes
                // back.
                return Results.Json(new { created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), data = new[] { new { b64_json = Convert.ToBase64String(BankQr.Pattern(Ids.Seed(prompt))) } } });
            });
            app.MapPost(prefix + "/files", async (HttpRequest request) =>
            {
                var file = (await request.ReadFormAsync()).Files["file"];
                // The form is read before the key is checked, and a missing key gives 400 here
                // where OpenAI answers 401; the purpose field that OpenAI requires is not checked.
                if (string.IsNullOrEmpty(Ids.Bearer(request)) || file is null)
                    return Results.Json(new { error = new { message = "Missing bearer key or file" } }, statusCode: 400);
                using var stream = new MemoryStream();
                await file.CopyToAsync(stream);
                return Results.Json(new { id = "file-" + Ids.From("file", Convert.ToBase64String(stream.ToArray())), @object = "file", filename = file.FileName, bytes = stream.Length });
            });
            // No key is checked, and any id is reported as deleted, where OpenAI answers 404 for
            // an unknown file.
            app.MapDelete(prefix + "/files/{fileId}", (string fileId) => Results.Json(new { id = fileId, @object = "file", deleted = true }));
            app.MapGet(prefix + "/models", () => Results.Json(new
            {
                @object = "list",
                data = new[] { "stand-in-chat", "stand-in-mini" }.Select(id => new { id, @object = "model", owned_by = "stand-in" })
            }));
        }
    }

    private static string Reply(string prompt) => $"(Trả lời mẫu) {prompt}";

    private static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>The text of the last user message, its parts a string or a list of text parts.</summary>
    private static string LastUserText(JsonArray? messages)
    {
        var last = messages?.LastOrDefault(m => (string?)m?["role"] == "user")?["content"];
        return last switch
        {
            JsonValue v => (string?)v ?? string.Empty,
            JsonArray parts => string.Join("\n", parts.Where(p => (string?)p?["type"] == "text").Select(p => (string?)p?["text"])),
            _ => string.Empty,
        };
    }

    /// <summary>A value of the given JSON schema: strings carry the prompt, numbers 0, lists one item, an anyOf its first non-null branch.</summary>
    private static JsonNode? FromSchema(JsonNode schema, string prompt)
    {
        if (schema["enum"] is JsonArray options && options.Count > 0)
            return options[0]?.DeepClone();
        if (schema["anyOf"] is JsonArray branches && branches.Count > 0)
            return FromSchema(branches.FirstOrDefault(b => (string?)b?["type"] != "null") ?? branches[0]!, prompt);
        var type = schema["type"] is JsonArray types ? (string?)types.FirstOrDefault(t => (string?)t != "null") : (string?)schema["type"];
        return type switch
        {
            "object" => new JsonObject((schema["properties"] as JsonObject ?? new JsonObject())
                .Select(p => KeyValuePair.Create(p.Key, FromSchema(p.Value!, prompt)))),
            "array" => new JsonArray(schema["items"] is { } items ? FromSchema(items, prompt) : null),
            "integer" or "number" => JsonValue.Create(0),
            "boolean" => JsonValue.Create(false),
            "null" => null,
            _ => JsonValue.Create(Reply(prompt)),
        };
    }
}
