namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards;

/// <summary>
/// Context truyền vào provider khi fetch data của 1 widget.
/// Chứa thông tin user đang request (để scope dữ liệu theo isFounder/UserId)
/// và tham số cấu hình đã merge (defaults + người dùng tuỳ chỉnh).
/// </summary>
public class WidgetDataContext
{
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public bool IsFounder { get; set; }

    /// <summary>
    /// Tham số cấu hình đã merge: DefaultSettings của widget + Settings override riêng của user.
    /// Wrapper quanh JSON blob, key-style nên provider của từng widget unpack theo schema riêng.
    /// </summary>
    public WidgetSettings Settings { get; set; } = WidgetSettings.Empty;
}

/// <summary>
/// Wrapper quanh JSON dict → typed getter (string/int/bool) với default fallback.
/// Mỗi provider tự định nghĩa tên key nó cần (vd: TimeRange, TopN...).
/// </summary>
public class WidgetSettings
{
    /// <summary>
    /// Keys are matched case-insensitively only when the dictionary comes from Parse; a dictionary
    /// passed straight to the constructor keeps its own comparer.
    /// </summary>
    private readonly Dictionary<string, object?> _values;

    public WidgetSettings(Dictionary<string, object?> values)
    {
        _values = values;
    }

    public static WidgetSettings Empty => new(new Dictionary<string, object?>());

    /// <summary>
    /// Merge DefaultSettings JSON + UserSettings JSON.
    /// Key ở UserSettings override Key ở Defaults.
    /// </summary>
    public static WidgetSettings Parse(string? defaultJson, string? userJson)
    {
        // Case-insensitive keys let "timeRange" in user settings override "TimeRange" in defaults
        // instead of sitting beside it.
        var merged = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        // Order matters: defaults are applied first so any user key written later replaces them.
        foreach (var json in new[] { defaultJson, userJson })
        {
            if (string.IsNullOrWhiteSpace(json)) continue;
            // A malformed blob is skipped on its own, so bad user JSON still leaves the default
            // values in place.
            try
            {
                var dict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object?>>(json);
                if (dict == null) continue;
                foreach (var kv in dict)
                {
                    merged[kv.Key] = kv.Value;
                }
            }
            catch
            {
                // bad JSON → ignore, fallback default
            }
        }

        return new WidgetSettings(merged);
    }

    /// <summary>
    /// Values come back as Newtonsoft tokens or primitives, so every getter goes through ToString
    /// before parsing.
    /// </summary>
    public string GetString(string key, string fallback)
        => _values.TryGetValue(key, out var v) && v != null ? v.ToString() ?? fallback : fallback;

    public int GetInt(string key, int fallback)
        => _values.TryGetValue(key, out var v) && v != null && int.TryParse(v.ToString(), out var n) ? n : fallback;

    public bool GetBool(string key, bool fallback)
        => _values.TryGetValue(key, out var v) && v != null && bool.TryParse(v.ToString(), out var b) ? b : fallback;

    public string ToJson() => Newtonsoft.Json.JsonConvert.SerializeObject(_values);
}
