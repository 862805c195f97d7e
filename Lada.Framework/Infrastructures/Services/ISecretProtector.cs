namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// Protects secrets kept in the database (passwords, tokens, API keys) with the key of the
/// setting Security:SecretKey.
/// </summary>
public interface ISecretProtector
{
    /// <summary>
    /// The protected form of <paramref name="plainText"/>. With no key configured the input comes
    /// back unchanged, which <see cref="IsProtected"/> tells apart.
    /// </summary>
    string Protect(string plainText);

    /// <summary>
    /// The plain text of a protected value. A value that is not protected (stored before protection
    /// existed) comes back as it is; one that cannot be opened (other key, damaged) gives "".
    /// </summary>
    string Unprotect(string protectedText);

    /// <summary>Whether the value carries the protected form.</summary>
    bool IsProtected(string value);
}
