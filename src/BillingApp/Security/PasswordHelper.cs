using System;
using System.Security.Cryptography;
using System.Text;

namespace BillingApp.Security;

/// <summary>
/// Hashes every password (and the RFID card UID stored in the same column) with plain
/// SHA-256 as hex. Hashes are compared without regard to letter case.
/// </summary>
public static class PasswordHelper
{
    /// <summary>Hash a plaintext with SHA-256.</summary>
    /// <exception cref="ArgumentNullException">If <paramref name="password"/> is null or empty.</exception>
    public static string Hash(string password)
    {
        if (string.IsNullOrEmpty(password))
            throw new ArgumentNullException(nameof(password));

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(password));
        return Convert.ToHexString(bytes);
    }

    /// <summary>Verify a plaintext against a stored hash (the login check).</summary>
    public static bool Verify(string password, string hash)
    {
        // Hash throws on empty input, so empties are screened here to return false instead.
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(hash))
            return false;

        // Convert.ToHexString emits uppercase hex, so the case-insensitive compare also matches
        // stored hashes written in lowercase.
        return string.Equals(Hash(password), hash, StringComparison.OrdinalIgnoreCase);
    }
}
