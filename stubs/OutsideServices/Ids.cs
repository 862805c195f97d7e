// Part of the outside services' stand-in: ids and tokens drawn from what a request carried, so
// the same request gives the same id and different ones differ.
using System.Security.Cryptography;
using System.Text;

namespace OutsideServices;

public static class Ids
{
    private static long _sequence;

    /// <summary>A hex id from the given parts.</summary>
    public static string From(params string?[] parts)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts))))[..24];

    /// <summary>A hex id from the given parts and this run's count of them, for things sent twice alike.</summary>
    public static string Next(params string?[] parts) => From([.. parts, Interlocked.Increment(ref _sequence).ToString()]);

    /// <summary>A decimal id of the given length from the given parts.</summary>
    public static string Digits(int length, params string?[] parts)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts)));
        var digits = new StringBuilder();
        foreach (var b in hash)
        {
            digits.Append(b % 10);
            if (digits.Length == length) break;
        }
        if (digits[0] == '0') digits[0] = '1';
        return digits.ToString();
    }

    /// <summary>The hash of a text, as the seed of a drawn pattern.</summary>
    public static byte[] Seed(string text) => SHA256.HashData(Encoding.UTF8.GetBytes(text));

    /// <summary>The bearer token of a request, if any.</summary>
    public static string? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }
}
