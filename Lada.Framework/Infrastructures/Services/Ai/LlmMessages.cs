namespace Lada.Framework.Infrastructures.Services.Ai;

public enum LlmRole
{
    User,
    Assistant,
}

/// <summary>One piece of a message: text, an image or a whole document.</summary>
public abstract record LlmContentPart;

public sealed record LlmTextPart(string Text) : LlmContentPart;

public sealed record LlmImagePart(byte[] Data, string MimeType) : LlmContentPart;

/// <summary>A document sent whole (PDF); only Anthropic reads these.</summary>
public sealed record LlmDocumentPart(byte[] Data, string MimeType, string FileName) : LlmContentPart;

public sealed record LlmMessage(LlmRole Role, IReadOnlyList<LlmContentPart> Parts)
{
    public LlmMessage(LlmRole role, string text) : this(role, new LlmContentPart[] { new LlmTextPart(text) })
    {
    }
}

/// <summary>A JSON schema the answer must follow (structured output).</summary>
public sealed record LlmJsonSchema(string Name, string Json);

public sealed class LlmRequest
{
    public string Model { get; init; } = string.Empty;
    public string? System { get; init; }
    public IReadOnlyList<LlmMessage> Messages { get; init; } = Array.Empty<LlmMessage>();
    public int MaxTokens { get; init; } = 4096;
    /// <summary>Reasoning effort ("low", "medium", "high"); null leaves the provider's default.</summary>
    public string? Effort { get; init; }
    public double? Temperature { get; init; }
    public LlmJsonSchema? OutputSchema { get; init; }
    /// <summary>Time allowed for the whole call; null uses the client's default.</summary>
    public TimeSpan? Timeout { get; init; }
}

public enum LlmStopKind
{
    EndTurn,
    MaxTokens,
    StopSequence,
    ToolUse,
    Refusal,
    Other,
}

public sealed class LlmResult
{
    public string Text { get; init; } = string.Empty;
    public string? Model { get; init; }
    public LlmStopKind Stop { get; init; }
    public int? InputTokens { get; init; }
    public int? OutputTokens { get; init; }
    public int? CacheReadInputTokens { get; init; }
}
