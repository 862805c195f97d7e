using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>Hash một chiều (HMAC-SHA256) định danh khách/nhân viên/tài xế/xe với phía chat.</summary>
public sealed class AnalyticsCodeHasher : IAnalyticsCodeHasher
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    private readonly byte[] _key;

    /// <param name="key">Khoá bí mật dùng chung với phía không gian phân tích (≥ 32 byte).</param>
    public AnalyticsCodeHasher(byte[] key)
    {
        // This rejects a null key and any key shorter than 32 bytes.
        if (key is null || key.Length < 32)
            throw new ArgumentException("Khoá băm phải dài ≥ 32 byte.", nameof(key));
        // The key is copied so later changes to the caller's array cannot alter the codes
        // produced.
        _key = key.ToArray();
    }

    /// <summary>Prefix cố định theo loại định danh — phải khớp tuyệt đối với phía không gian phân tích.</summary>
    public static string Prefix(AnalyticsCodeKind kind) => kind switch
    {
        AnalyticsCodeKind.Customer => "KH",
        AnalyticsCodeKind.Staff => "NV",
        AnalyticsCodeKind.Driver => "LX",
        AnalyticsCodeKind.Vehicle => "XE",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>Tiền tố + 8 ký tự Base32 (40 bit đầu của HMAC).</summary>
    public string Hash(AnalyticsCodeKind kind, long id)
    {
        var prefix = Prefix(kind);
        // The prefix is part of the HMAC input, so the same id yields unrelated codes for
        // different kinds.
        var bytes = HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes($"{prefix}:{id}"));
        // Only the first 5 bytes are used; 40 bits split evenly into 8 five-bit symbols, so there
        // is no padding.
        return prefix + "-" + Base32(bytes, 5); // 5 byte → 8 ký tự base32
    }

    private static string Base32(byte[] data, int byteCount)
    {
        // The capacity is the rounded-up symbol count, for example (5 * 8 + 4) / 5 = 8.
        var sb = new StringBuilder((byteCount * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        for (int i = 0; i < byteCount; i++)
        {
            buffer = (buffer << 8) | data[i];
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                // Older bits stay in the buffer but are masked off by 0x1F, so only the next 5
                // bits are emitted.
                sb.Append(Base32Alphabet[(buffer >> bits) & 0x1F]);
            }
        }
        // Leftover bits are zero-filled on the right; with 5 input bytes nothing is left over.
        if (bits > 0)
            sb.Append(Base32Alphabet[(buffer << (5 - bits)) & 0x1F]);
        return sb.ToString();
    }

    // Biểu thức quy tắc mã.
    public static readonly Regex CodePattern =
        new Regex("^(KH|NV|LX|XE)-[A-Z2-7]{8}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
