namespace Soldevel.BackEnd.Infrastructures.Services.Tts;

/// <summary>
///     Kết quả tổng hợp một câu: the audio on success, else the failure, its message and, for
///     quota or rate limits, how long to wait.
/// </summary>
public sealed class TtsSynthesis
{
    public bool Ok => Failure == null;
    public byte[]? Audio { get; private init; }
    public TtsFailure? Failure { get; private init; }
    public string Message { get; private init; } = string.Empty;
    public TimeSpan? RetryAfter { get; private init; }

    public static TtsSynthesis Success(byte[] audio) => new() { Audio = audio };

    public static TtsSynthesis Fail(TtsFailure failure, string message, TimeSpan? retryAfter = null)
        => new() { Failure = failure, Message = message, RetryAfter = retryAfter };
}
