/*
 * Hashes passwords as PBKDF2-SHA256 strings of the form pbkdf2$v1$iterations$salt$hash and checks
 * passwords against either that form or older sha256:salt:hex strings. Verify chooses the path by
 * prefix. NeedsRehash flags stored values that are legacy, unparsable or below the current
 * iteration count, so a caller can store a fresh Hash result after a successful Verify.
 */
using System.Security.Cryptography;
using System.Text;

namespace LandeVio.Application.Security;

public static class PasswordHasher
{
    /// <summary>
    /// The prefix ends in '$', so after Split('$') the first two segments are "pbkdf2" and "v1",
    /// matching the checks in TryParsePbkdf2.
    /// </summary>
    private const string Pbkdf2Prefix = "pbkdf2$v1$";
    private const int Pbkdf2Iterations = 210_000;
    private const int SaltSizeBytes = 16;
    private const int HashSizeBytes = 32;
    // The iteration count comes from stored hashes, so an attacker who
    // gained a write to that column could otherwise make every login burn CPU for hours.
    private const int MaxAcceptedIterations = 5_000_000;

    /// <summary>
    /// Each call draws a new 16-byte random salt, so hashing the same password twice gives
    /// different strings; a null password is hashed as empty.
    /// </summary>
    public static string Hash(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(SaltSizeBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            password ?? string.Empty,
            salt,
            Pbkdf2Iterations,
            HashAlgorithmName.SHA256,
            HashSizeBytes);

        return $"{Pbkdf2Prefix}{Pbkdf2Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string password, string storedHash)
    {
        if (string.IsNullOrEmpty(storedHash))
        {
            return false;
        }

        if (!storedHash.StartsWith(Pbkdf2Prefix, StringComparison.Ordinal))
        {
            // Any value without the PBKDF2 prefix, including malformed text, ends here; it returns
            // false unless the value has exactly three colon-separated parts starting with sha256.
            return VerifyLegacy(password, storedHash);
        }

        return VerifyPbkdf2(password ?? string.Empty, storedHash);
    }

    public static bool NeedsRehash(string storedHash)
    {
        if (string.IsNullOrEmpty(storedHash) || !storedHash.StartsWith(Pbkdf2Prefix, StringComparison.Ordinal))
        {
            return true;
        }

        // Example: a stored hash with 100000 iterations parses but is below 210000, so this
        // returns true; a value that fails parsing also returns true.
        return !TryParsePbkdf2(storedHash, out var iterations, out _, out _) || iterations < Pbkdf2Iterations;
    }

    private static bool VerifyPbkdf2(string password, string storedHash)
    {
        if (!TryParsePbkdf2(storedHash, out var iterations, out var salt, out var expectedHash))
        {
            return false;
        }

        // Derives exactly as many bytes as the stored hash holds, so stored hashes of any length
        // compare byte for byte; FixedTimeEquals returns false when the lengths differ.
        var actualHash = Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            iterations,
            HashAlgorithmName.SHA256,
            expectedHash.Length);

        return CryptographicOperations.FixedTimeEquals(actualHash, expectedHash);
    }

    private static bool TryParsePbkdf2(string storedHash, out int iterations, out byte[] salt, out byte[] hash)
    {
        iterations = 0;
        salt = Array.Empty<byte>();
        hash = Array.Empty<byte>();

        var parts = storedHash.Split('$');
        if (parts.Length != 5 ||
            parts[0] != "pbkdf2" ||
            parts[1] != "v1" ||
            !int.TryParse(parts[2], out iterations) ||
            iterations < 1 ||
            iterations > MaxAcceptedIterations)
        {
            return false;
        }

        // Base64 decodes to fewer bytes than its character count, so these buffers always fit; the
        // slices below trim them to the decoded length.
        var saltBytes = new byte[parts[3].Length];
        var hashBytes = new byte[parts[4].Length];
        if (!Convert.TryFromBase64String(parts[3], saltBytes, out var saltLength) ||
            !Convert.TryFromBase64String(parts[4], hashBytes, out var hashLength) ||
            saltLength == 0 ||
            hashLength == 0)
        {
            return false;
        }

        salt = saltBytes[..saltLength];
        hash = hashBytes[..hashLength];
        return true;
    }

    private static bool VerifyLegacy(string password, string storedHash)
    {
        var parts = storedHash.Split(':');
        if (parts.Length != 3 || parts[0] != "sha256")
        {
            return false;
        }

        // The legacy value is rebuilt from its own salt and compared as a whole string, so the
        // stored hex digits match only in the uppercase form that Convert.ToHexString produces.
        return string.Equals(LegacyHash(password, parts[1]), storedHash, StringComparison.Ordinal);
    }

    private static string LegacyHash(string password, string salt)
    {
        var bytes = Encoding.UTF8.GetBytes($"{salt}:{password}");
        var hash = Convert.ToHexString(SHA256.HashData(bytes));

        return $"sha256:{salt}:{hash}";
    }
}
