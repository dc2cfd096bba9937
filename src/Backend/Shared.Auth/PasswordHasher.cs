using System.Security.Cryptography;
using System.Text;

namespace SharedAuth;

/// <summary>
/// Hashovani hesel: BCrypt, plus overeni legacy hashu starsich appek (nesoleny SHA-256 hex z UTF-8 hesla).
/// </summary>
public static class PasswordHasher
{
    public static string Hash(string password, int workFactor) =>
        BCrypt.Net.BCrypt.HashPassword(password, workFactor);

    /// <summary>
    /// ToHexString gives uppercase, so the ignore-case compare accepts lowercase stored legacy
    /// hashes.
    /// </summary>
    public static bool Verify(string password, string hash) =>
        IsLegacy(hash)
            ? string.Equals(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password))), hash,
                StringComparison.OrdinalIgnoreCase)
            : BCrypt.Net.BCrypt.Verify(password, hash);

    /// <summary>
    /// Any other prefix, empty included, is treated as a legacy SHA-256 hash.
    /// </summary>
    public static bool IsLegacy(string hash) =>
        !(hash.StartsWith("$2a$", StringComparison.Ordinal) || hash.StartsWith("$2b$", StringComparison.Ordinal)
          || hash.StartsWith("$2y$", StringComparison.Ordinal));
}
