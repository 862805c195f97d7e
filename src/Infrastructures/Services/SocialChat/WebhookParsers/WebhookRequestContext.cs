namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;

/// <summary>
/// Thân request webhook đúng như nhận được cùng các header, để xác minh chữ ký và bóc sự kiện.
/// </summary>
public class WebhookRequestContext
{
    public string RawBody { get; set; } = string.Empty;

    /// <summary>Không phân biệt hoa thường; header lặp lại đã được nối bằng dấu phẩy.</summary>
    public IReadOnlyDictionary<string, string> Headers { get; set; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Giá trị header, chuỗi rỗng khi không có.</summary>
    public string Header(string name)
    {
        if (string.IsNullOrEmpty(name) || Headers == null)
            return string.Empty;
        if (Headers.TryGetValue(name, out var value))
            return value ?? string.Empty;
        // A dictionary handed in without a case-insensitive comparer is searched by hand.
        foreach (var pair in Headers)
        {
            if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                return pair.Value ?? string.Empty;
        }
        return string.Empty;
    }
}
