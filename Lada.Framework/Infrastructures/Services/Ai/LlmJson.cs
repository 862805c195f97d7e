/*
 * Turns a model's answer into a typed object. Parse first rejects refused or truncated answers by
 * their stop kind, then strips any markdown fence with StripFence and deserializes with lenient
 * options. Every failure surfaces as LlmException, carrying no more than the first 300 characters
 * of the raw answer text.
 */
using System.Text.Json;

namespace Lada.Framework.Infrastructures.Services.Ai;

/// <summary>Reads a structured (JSON) answer.</summary>
public static class LlmJson
{
    /// <summary>
    /// Property names match without regard to case, trailing commas are allowed and JSON comments
    /// are skipped, so small slips in the model's output still deserialize.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>
    /// The answer's JSON as <typeparamref name="T"/>. A markdown code fence around it is dropped;
    /// an answer cut off, refused or not of that shape throws <see cref="LlmException"/>.
    /// </summary>
    public static T Parse<T>(LlmResult result)
    {
        if (result.Stop == LlmStopKind.Refusal)
            throw new LlmException(LlmErrorKind.Refused, outputPreview: Preview(result.Text));
        if (result.Stop == LlmStopKind.MaxTokens)
            throw new LlmException(LlmErrorKind.InvalidResponse, "câu trả lời bị cắt", Preview(result.Text));

        var text = StripFence(result.Text);
        try
        {
            var value = JsonSerializer.Deserialize<T>(text, Options);
            // A bare JSON null deserializes to null for reference types, so it is reported here as
            // an invalid response rather than returned.
            return value ?? throw new LlmException(LlmErrorKind.InvalidResponse, "JSON rỗng", Preview(result.Text));
        }
        catch (JsonException ex)
        {
            throw new LlmException(LlmErrorKind.InvalidResponse, ex.Message, Preview(result.Text), ex);
        }
    }

    public static string StripFence(string? text)
    {
        var t = (text ?? string.Empty).Trim();
        // Text without a leading fence is returned trimmed, as is.
        if (!t.StartsWith("```", StringComparison.Ordinal)) return t;
        var firstLine = t.IndexOf('\n');
        // A fence with no newline, such as "```{}```", has its backticks trimmed from both ends,
        // leaving "{}".
        if (firstLine < 0) return t.Trim('`');
        // Drops the opening fence line, including any language tag, and cuts at the last closing
        // fence; for example, "```json\n{\"a\":1}\n```" becomes {"a":1}.
        t = t[(firstLine + 1)..];
        var end = t.LastIndexOf("```", StringComparison.Ordinal);
        return (end >= 0 ? t[..end] : t).Trim();
    }

    private static string Preview(string? text) =>
        text == null ? string.Empty : text.Length <= 300 ? text : text[..300];
}
