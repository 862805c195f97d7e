using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Soldevel.BackEnd.Infrastructures.Services.Tts;

/// <summary>
///     Tiện ích xử lý văn bản giọng đọc.
/// </summary>
public static class TtsText
{
    /// <summary>
    ///     Số ký tự tối thiểu tính cho một câu giọng đọc.
    /// </summary>
    public const int MinBilledChars = 50;

    /// <summary>
    ///     Những ký tự không cho phép trong câu giọng đọc.
    /// </summary>
    private const string ForbiddenChars = "<>[]{}";

    /// <summary>
    ///     Chuỗi khoảng trắng liên tiếp.
    /// </summary>
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    ///     Mẫu hash SHA256 của câu giọng đọc.
    /// </summary>
    private static readonly Regex HashPattern = new("^[0-9a-f]{64}$", RegexOptions.Compiled);

    /// <summary>
    ///     Chuẩn hóa câu: dạng Unicode FormC, gộp khoảng trắng và cắt hai đầu.
    /// </summary>
    public static string Normalize(string? text)
    {
        // NFC normalization plus whitespace collapsing makes texts that differ only in spacing or
        // composed form hash the same.
        return Whitespace.Replace((text ?? "").Normalize(NormalizationForm.FormC), " ").Trim();
    }

    /// <summary>
    ///     Kiểm tra câu; trả về lý do lỗi hoặc null nếu hợp lệ.
    /// </summary>
    public static string? Validate(string text, int maxLength)
    {
        if (text.Length == 0) return "câu rỗng.";
        if (text.Length > maxLength) return $"dài {text.Length} ký tự, tối đa {maxLength}.";
        // Control characters and any of the characters <>[]{} make the text invalid.
        if (text.Any(c => char.IsControl(c) || ForbiddenChars.Contains(c)))
            return "chứa ký tự không cho phép.";
        return null;
    }

    /// <summary>
    ///     Trả về khóa ngắn của giọng đọc theo engine.
    /// </summary>
    public static string VoiceKey(string engineKey)
    {
        // The first 12 hex characters of the SHA-256 of the engine key.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(engineKey))).ToLowerInvariant()[..12];
    }

    /// <summary>
    ///     Trả về hash của một câu theo engine giọng đọc.
    /// </summary>
    public static string Hash(string text, string engineKey)
    {
        // The engine key is part of the hash, so changing voice or model gives new cache files
        // instead of reusing old audio.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{text}\n{engineKey}"))).ToLowerInvariant();
    }

    /// <summary>
    ///     Trả về true nếu chuỗi là hash hợp lệ.
    /// </summary>
    public static bool IsHash(string? value)
    {
        return value != null && HashPattern.IsMatch(value);
    }

    /// <summary>
    ///     Số ký tự tính cho một câu, tối thiểu MinBilledChars.
    /// </summary>
    public static int BilledChars(string text)
    {
        // Short texts are billed as 50 characters; for example, "Xin chào" counts as 50.
        return Math.Max(MinBilledChars, text.Length);
    }
}
