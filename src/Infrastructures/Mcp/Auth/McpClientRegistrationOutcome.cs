using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Auth;

/// <summary>
/// Kết quả đăng ký client động: thành công kèm response, hoặc mã lỗi kèm mô tả.
/// </summary>
public sealed class McpClientRegistrationOutcome
{
    public bool Success { get; init; }
    public McpClientRegistrationResponse? Response { get; init; }
    public string? Error { get; init; }
    public string? ErrorDescription { get; init; }

    /// <summary>
    /// This only builds a failure. The success path sets Success and Response through the
    /// initializer.
    /// </summary>
    public static McpClientRegistrationOutcome Fail(string error, string description) => new()
    {
        Success = false,
        Error = error,
        ErrorDescription = description
    };
}
