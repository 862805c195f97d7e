using System.Text.RegularExpressions;

namespace Soldevel.BackEnd.Infrastructures.Services.Notifications;

/// <summary>Fills the {{Name}} placeholders of category templates.</summary>
public static partial class NotificationTemplate
{
    [GeneratedRegex(@"\{\{\s*([A-Za-z0-9_.]+)\s*\}\}")]
    private static partial Regex Placeholder();

    /// <summary>
    /// Each {{Name}} with a value in data is replaced by it (names match ignoring case); a
    /// placeholder without a value stays as written. A null template gives null.
    /// </summary>
    public static string Render(string template, Dictionary<string, string> data)
    {
        if (string.IsNullOrEmpty(template) || data == null || data.Count == 0)
            return template;

        var values = new Dictionary<string, string>(data, StringComparer.OrdinalIgnoreCase);
        return Placeholder().Replace(template, m =>
            values.TryGetValue(m.Groups[1].Value, out var value) ? value ?? string.Empty : m.Value);
    }
}
