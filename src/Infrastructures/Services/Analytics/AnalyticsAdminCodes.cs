namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>Chuẩn hoá mã admin theo level trước khi ghi analytics (giữ số 0 đầu).</summary>
public static class AnalyticsAdminCodes
{
    /// <summary>ProvinceCode/DistrictCode/WardCode → zero-padded 2/3/5 khi số thuần và ngắn hơn.</summary>
    public static string? Normalize(string? code, int level)
    {
        if (code is null)
            return null;
        // Surrounding whitespace is dropped, so " 7 " pads the same way as "7".
        var trimmed = code.Trim();
        // A blank code becomes null, and a code with any non-digit is returned trimmed but never
        // padded.
        if (trimmed.Length == 0 || !trimmed.All(char.IsAsciiDigit))
            return trimmed.Length == 0 ? null : trimmed;
        var width = level switch
        {
            1 => 2,
            2 => 3,
            3 => 5,
            _ => 0,
        };
        // Unknown levels and codes already at or over the width come back unchanged; nothing is
        // ever truncated.
        if (width <= 0 || trimmed.Length >= width)
            return trimmed;
        // Example: "1" at level 1 becomes "01", and "123" at level 3 becomes "00123".
        return trimmed.PadLeft(width, '0');
    }

}
