using Soldevel.BackEnd.Infrastructures.Mcp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// Kết quả quét đầu ra của <see cref="PiiOutputGuard"/>: dữ liệu đã che/bỏ cùng các cảnh báo.
/// </summary>
public sealed class PiiScanResult
{
    /// <summary>
    /// Holds the same tree that Scan masked in place; for JToken input that is the caller's own
    /// object, now modified.
    /// </summary>
    public JToken? Data { get; init; }

    /// <summary>Số giá trị bị che vì giống dữ liệu cá nhân.</summary>
    public int Findings { get; set; }

    /// <summary>Mỗi chỗ bị che/bỏ một dòng.</summary>
    public List<string> Warnings { get; } = [];
}

/// <summary>
/// Lớp chặn cuối cùng, chạy trên đầu ra trước khi trả về:
/// <list type="bullet">
///   <item>
///     Trường có tên thuộc danh sách lộ danh tính (xem <see cref="AnalyticsPiiRules"/>): bỏ <b>hẳn</b> cột đó.
///   </item>
///   <item>
///     Giá trị khớp mẫu mã của <see cref="AnalyticsCodeHasher"/> hoặc ngày ISO: giữ nguyên.
///   </item>
///   <item>
///     Email / số điện thoại / biển số: che.
///   </item>
/// </list>
/// Chỉ quét <b>giá trị</b> kiểu chuỗi; kiểu số không bị quét.
/// </summary>
public static class PiiOutputGuard
{
    static readonly JsonSerializer Serializer = JsonSerializer.Create(McpJson.Settings);

    // Số cảnh báo chi tiết tối đa; phần còn lại gộp thành một dòng.
    public const int MaxDetailedWarnings = 20;

    /// <summary>
    /// Null input returns null Data with no findings. A JToken argument is changed in place, not
    /// copied.
    /// </summary>
    public static PiiScanResult Scan(object? data)
    {
        if (data is null)
            return new PiiScanResult { Data = null };

        // Đã là JToken thì dùng luôn, không sao chép lại cây JSON.
        var token = data as JToken ?? JToken.FromObject(data, Serializer);
        var result = new PiiScanResult { Data = token };

        Walk(token, "data", result);

        // Past 20 findings only a count line is added; for example, 27 findings give 20 detailed
        // warnings plus "7 more".
        if (result.Findings > MaxDetailedWarnings)
            result.Warnings.Add(
                $"… và {result.Findings - MaxDetailedWarnings} chỗ khác bị che/bỏ vì giống dữ liệu cá nhân.");

        return result;
    }

    static void Walk(JToken token, string path, PiiScanResult result)
    {
        switch (token)
        {
            case JObject obj:
                // ToList vì sẽ Remove bên trong vòng lặp.
                foreach (var property in obj.Properties().ToList())
                {
                    // The path starts at "data", so a nested field reads like data.rows[3].email.
                    var childPath = $"{path}.{property.Name}";

                    // Chỉ cột lộ danh tính biến mất; các trường khác vẫn được quét tiếp.
                    if (AnalyticsPiiRules.IsForbiddenOutputKey(property.Name))
                    {
                        // The whole property goes, value and subtree included, so nothing under a
                        // forbidden key is ever scanned or returned.
                        property.Remove();
                        Record(result, $"Trường {childPath} bị bỏ — tên trường thuộc danh sách dữ liệu cá nhân.");
                        continue;
                    }

                    Walk(property.Value, childPath, result);
                }

                break;

            case JArray arr:
                for (var i = 0; i < arr.Count; i++)
                    Walk(arr[i], $"{path}[{i}]", result);

                break;

            // Only string values are inspected; numbers, booleans and nulls pass unchanged even if
            // they look like phone numbers.
            case JValue { Type: JTokenType.String } value:
                var text = (string?)value.Value;
                if (string.IsNullOrEmpty(text))
                    break;

                // Giá trị khớp mẫu mã hoặc là ngày ISO thì giữ nguyên.
                if (AnalyticsCodeHasher.CodePattern.IsMatch(text)
                    || AnalyticsPiiRules.IsoDateRegex.IsMatch(text))
                {
                    break;
                }

                // Nhãn thùng dạng `70_99999999` ở đường trục đã biết thì bỏ qua.
                var weightBin = AnalyticsPiiRules.WeightBinLabelRegex.IsMatch(text);
                // A bin label is kept only at a known axis path; the same text anywhere else still
                // goes through masking.
                if (weightBin && AnalyticsPiiRules.IsWeightBinLabelPath(path))
                    break;

                var masked = text;
                var kinds = new List<string>();

                // Order matters: e-mails are masked before phone and plate patterns run, so later
                // patterns see the placeholder text instead of the address.
                masked = Mask(masked, AnalyticsPiiRules.EmailRegex, "email", kinds);

                masked = Mask(masked, AnalyticsPiiRules.PhoneRegex, "số điện thoại", kinds);

                masked = Mask(masked, AnalyticsPiiRules.PlateRegex, "biển số", kinds);

                // Findings counts values, not matches; one string with both an e-mail and a phone
                // adds a single finding.
                if (kinds.Count > 0)
                {
                    value.Value = masked;
                    Record(result, $"Giá trị ở {path} chứa {string.Join(", ", kinds)} — đã che.");
                }

                break;
        }
    }

    static string Mask(string text, System.Text.RegularExpressions.Regex regex, string kind, List<string> kinds)
    {
        if (!regex.IsMatch(text))
            return text;

        kinds.Add(kind);
        return regex.Replace(text, "[đã che " + kind + "]");
    }

    static void Record(PiiScanResult result, string warning)
    {
        // Findings keeps counting after the warning list is capped, so the summary line can report
        // the overflow.
        result.Findings++;
        if (result.Findings <= MaxDetailedWarnings)
            result.Warnings.Add(warning);
    }
}
