/*
 * Encrypts stored secrets with a key derived once from configuration and decrypts them again.
 * Values without the prefix pass through both ways, so plain and encrypted settings can coexist.
 * With no key, Protect returns its input unchanged and Unprotect yields an empty string for any
 * prefixed value.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// AES-256-GCM under a key derived (SHA-256) from Security:SecretKey. The stored form is
/// "enc:v1:" followed by base64 of nonce, tag and cipher text.
/// </summary>
public class SecretProtector : ISecretProtector
{
    public const string Prefix = "enc:v1:";
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly byte[]? _key;
    private readonly ILogger<SecretProtector>? _logger;

    public SecretProtector(IConfiguration configuration, ILogger<SecretProtector>? logger = null)
    {
        _logger = logger;
        var secret = configuration["Security:SecretKey"];
        // SHA-256 gives 32 bytes, the AES-256 key size. If the secret changes, values protected
        // earlier no longer decrypt, and Unprotect returns an empty string for them.
        if (!string.IsNullOrWhiteSpace(secret))
            _key = SHA256.HashData(Encoding.UTF8.GetBytes(secret));
    }

    public bool IsConfigured => _key != null;

    public string Protect(string plainText)
    {
        // A value that already has the prefix is returned as is, so protecting twice does not
        // nest.
        if (plainText == null || _key == null || IsProtected(plainText))
            return plainText;

        var plain = Encoding.UTF8.GetBytes(plainText);
        // The layout is a 12-byte nonce, a 16-byte tag, then the cipher text, which under GCM is
        // as long as the plain bytes. "abc" gives 31 bytes, which is 44 base64 characters after
        // the prefix.
        var payload = new byte[NonceSize + TagSize + plain.Length];
        var nonce = payload.AsSpan(0, NonceSize);
        var tag = payload.AsSpan(NonceSize, TagSize);
        var cipher = payload.AsSpan(NonceSize + TagSize);
        // A fresh random nonce on each call makes equal inputs encrypt to different outputs.
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(_key, TagSize);
        aes.Encrypt(nonce, plain, cipher, tag);
        return Prefix + Convert.ToBase64String(payload);
    }

    public string Unprotect(string protectedText)
    {
        // Unprefixed input comes back unchanged; null becomes an empty string.
        if (string.IsNullOrEmpty(protectedText) || !IsProtected(protectedText))
            return protectedText ?? string.Empty;

        if (_key == null)
        {
            _logger?.LogWarning("SecretProtector: Security:SecretKey chưa cấu hình, không giải mã được");
            return string.Empty;
        }

        try
        {
            var payload = Convert.FromBase64String(protectedText.Substring(Prefix.Length));
            // A payload shorter than 28 bytes cannot hold both the nonce and the tag.
            if (payload.Length < NonceSize + TagSize)
                return string.Empty;

            var plain = new byte[payload.Length - NonceSize - TagSize];
            using var aes = new AesGcm(_key, TagSize);
            // A wrong key or altered text fails the tag check with CryptographicException, which
            // is caught below and returns an empty string.
            aes.Decrypt(payload.AsSpan(0, NonceSize), payload.AsSpan(NonceSize + TagSize), payload.AsSpan(NonceSize, TagSize), plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            _logger?.LogWarning("SecretProtector: giá trị không giải mã được ({Error})", ex.Message);
            return string.Empty;
        }
    }

    public bool IsProtected(string value)
        => !string.IsNullOrEmpty(value) && value.StartsWith(Prefix, StringComparison.Ordinal);
}
