using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Infrastructures.Mcp;

/// <summary>
/// Kết quả của một tool MCP — đúng ngữ pháp ToolResult('success+data' | 'error+message').
///
/// Hai tầng lỗi:
/// ném lỗi → <c>isError: true</c> (client sẽ retry); ghi <c>Success=false</c>
/// kèm gợi ý → client tự tiếp tục bằng tool khác. Vì thế mọi lỗi nghiệp vụ
/// của MCP PHẢI là outcome thất bại tường minh — tuyệt đối không để lọt
/// ngoại lệ ra ngoài hàm tool.
/// </summary>
public sealed class McpToolOutcome
{
    public bool Success { get; init; }

    /// <summary>Dữ liệu trả về khi thành công.</summary>
    public object? Data { get; init; }

    public string Message { get; init; } = string.Empty;

    public string? ErrorCode { get; init; }

    public List<McpIssue> Errors { get; init; } = [];

    public List<string> Warnings { get; init; } = [];

    /// <summary>Metadata mở rộng (vd article_id đã tồn tại). Key snake_case.</summary>
    public Dictionary<string, object?> Extra { get; init; } = [];

    /// <summary>Gán sau dispatch để ghi nhật ký — không xuất ra client.</summary>
    [JsonIgnore]
    public int? RowCount { get; set; }

    /// <summary>Suggested follow-up calls for the assistant.</summary>
    public List<string> NextSteps { get; init; } = [];

    public string? RequestId { get; set; }

    /// <summary>Thành công kèm dữ liệu.</summary>
    public static McpToolOutcome Ok(
        object? data,
        IEnumerable<string>? warnings = null,
        string? message = null,
        IEnumerable<string>? nextSteps = null)
    {
        // Warnings are copied into the outcome's own list; null means none.
        var outcome = new McpToolOutcome
        {
            Success = true,
            Data = data,
            Message = message ?? string.Empty,
        };
        if (warnings is not null)
        {
            outcome.Warnings.AddRange(warnings);
        }

        return outcome;
    }

    /// <summary>Thất bại tường minh — ErrorCode cố định, Message là gợi ý hành động.</summary>
    public static McpToolOutcome Fail(
        string errorCode,
        string message,
        IEnumerable<McpIssue>? errors = null,
        IDictionary<string, object?>? extra = null)
    {
        // Extra keys are copied as given, so callers must already use snake_case; a repeated key
        // keeps the last value.
        var outcome = new McpToolOutcome
        {
            Success = false,
            ErrorCode = errorCode,
            Message = message,
        };
        if (errors is not null)
        {
            outcome.Errors.AddRange(errors);
        }

        if (extra is not null)
        {
            foreach (var (key, value) in extra)
            {
                outcome.Extra[key] = value;
            }
        }

        return outcome;
    }

    public static McpToolOutcome From<T>(ContentStoreResult<T> result)
    {
        // Data is dropped on failure and the error code on success, even if the service result set
        // both.
        var outcome = new McpToolOutcome
        {
            Success = result.Success,
            Data = result.Success ? result.Data : null,
            ErrorCode = result.Success ? null : result.ErrorCode,
            Message = result.Message ?? string.Empty,
        };
        // A null Errors list from the service is treated as empty.
        foreach (var issue in result.Errors ?? [])
        {
            outcome.Errors.Add(McpIssue.From(issue));
        }

        if (result.Warnings is not null)
        {
            outcome.Warnings.AddRange(result.Warnings);
        }

        if (result.Extra is not null)
        {
            foreach (var (key, value) in result.Extra)
            {
                // Service keys are turned into snake_case, e.g. "ArticleId" becomes "article_id";
                // two keys that map to the same name keep the last value.
                outcome.Extra[McpJson.ToSnakeCase(key)] = value;
            }
        }

        return outcome;
    }
}

/// <summary>Một vấn đề để AI tự sửa — rule + vị trí + đoạn trích + gợi ý (payload §7.4b.2).</summary>
public sealed class McpIssue
{
    public string? Code { get; init; }

    public string? Rule { get; init; }

    public string? Field { get; init; }

    public string? Position { get; init; }

    public string? Excerpt { get; init; }

    public string? Message { get; init; }

    public static McpIssue From(ContentStoreIssue issue) => new()
    {
        Code = issue.Code,
        Rule = issue.Rule,
        Field = McpJson.ToSnakeCasePath(issue.Field),
        Position = issue.Position,
        Excerpt = issue.Excerpt,
        Message = issue.Message,
    };
}
