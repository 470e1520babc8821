/*
 * Turns a password into one self-describing string made from a random 16-byte salt and a 32-byte
 * PBKDF2-SHA256 hash. Verify re-derives the hash from the salt, iteration count and hash length
 * stored in that string.
 */
using System.Security.Cryptography;
using System.Text;

namespace Norvizo.Security;

// PBKDF2-SHA256 password storage for Oblivion/3.
//
// Stored string format:
//   "pbkdf2$sha256$<iterations>$<salt_hex>$<hash_hex>"
//
// Example:
//   pbkdf2$sha256$210000$a1f2...$7c9d...
//
// The derived hash is compared in constant time.
public sealed class PasswordHasher
{
    public const int Iterations = 210_000;

    public string Hash(string password)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(password);

        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, 32);

        return $"pbkdf2$sha256${Iterations}${Convert.ToHexString(salt)}${Convert.ToHexString(hash)}";
    }

    public bool Verify(string password, string stored)
    {
        if (string.IsNullOrWhiteSpace(password) || string.IsNullOrWhiteSpace(stored))
            return false;

        string[] parts = stored.Split('$');
        if (parts.Length != 5 || parts[0] != "pbkdf2" || parts[1] != "sha256")
            return false;

        // The iteration count comes from the stored string rather than the constant, so strings
        // made with another count still verify. Counts below 1000 are rejected.
        if (!int.TryParse(parts[2], out int iterations) || iterations < 1000)
            return false;

        byte[] salt, expectedHash;
        try
        {
            salt = Convert.FromHexString(parts[3]);
            expectedHash = Convert.FromHexString(parts[4]);
        }
        catch
        {
            // Salt or hash hex with an odd length or non-hex characters fails verification instead
            // of throwing.
            return false;
        }

        // Derives exactly as many bytes as the stored hash, so both arrays have the same length
        // when compared.
        byte[] actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, expectedHash.Length);
        return CryptographicOperations.FixedTimeEquals(actual, expectedHash);
    }
}
