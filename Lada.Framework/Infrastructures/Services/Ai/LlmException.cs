namespace Lada.Framework.Infrastructures.Services.Ai;

public enum LlmErrorKind
{
    /// <summary>The provider refused the key (401/403).</summary>
    Unauthorized,
    /// <summary>Too many requests or quota used up (429).</summary>
    RateLimited,
    /// <summary>The call did not finish in time.</summary>
    Timeout,
    /// <summary>The provider failed (5xx, overloaded).</summary>
    ProviderError,
    /// <summary>The provider rejected the request (4xx other than the above).</summary>
    BadRequest,
    /// <summary>The provider could not be reached.</summary>
    Network,
    /// <summary>The answer could not be read (not JSON, wrong shape, cut off).</summary>
    InvalidResponse,
    /// <summary>The model refused to answer.</summary>
    Refused,
}

/// <summary>A failed LLM call, with a kind the callers turn into a message.</summary>
public sealed class LlmException : Exception
{
    public LlmErrorKind Kind { get; }

    /// <summary>The start of the answer that could not be read, for the logs.</summary>
    public string? OutputPreview { get; }

    public LlmException(LlmErrorKind kind, string? detail = null, string? outputPreview = null, Exception? inner = null)
        : base(detail == null ? Describe(kind) : $"{Describe(kind)} ({detail})", inner)
    {
        Kind = kind;
        OutputPreview = outputPreview;
    }

    /// <summary>The user-facing sentence for a kind of failure.</summary>
    public static string Describe(LlmErrorKind kind) => kind switch
    {
        LlmErrorKind.Unauthorized => "Nhà cung cấp AI từ chối API key.",
        LlmErrorKind.RateLimited => "Nhà cung cấp AI đang giới hạn số lượt gọi, thử lại sau.",
        LlmErrorKind.Timeout => "Gọi AI quá thời gian chờ.",
        LlmErrorKind.ProviderError => "Nhà cung cấp AI đang lỗi hoặc quá tải.",
        LlmErrorKind.BadRequest => "Nhà cung cấp AI không nhận yêu cầu.",
        LlmErrorKind.Network => "Không kết nối được tới nhà cung cấp AI.",
        LlmErrorKind.InvalidResponse => "Câu trả lời của AI không đọc được.",
        LlmErrorKind.Refused => "Mô hình AI từ chối trả lời.",
        _ => "Gọi AI không thành công.",
    };
}
