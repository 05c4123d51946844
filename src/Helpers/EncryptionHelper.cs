/*
 * Builds random strings from a cryptographic generator, and lowercase hexadecimal SHA-512 digests
 * of text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Core.Helpers;

public static class EncryptionHelper
{
    private const string Symbols = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789`~!@#$%^&*()-_=+[]{}\\|;:'\",<.>/?";

    public static string GenerateRandomString(int length)
    {
        var result = new StringBuilder();

        using (var random = RandomNumberGenerator.Create())
        {
            var buffer = new byte[4];
            for (var i = 0; i < length; i++)
            {
                random.GetBytes(buffer);
                // Each character takes four fresh random bytes, read as an unsigned number and
                // reduced modulo the 94 symbols; for example, 100 % 94 = 6 picks 'g'. A length of
                // zero or less gives an empty string.
                result.Append(Symbols[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)Symbols.Length)]);
            }
        }

        return result.ToString();
    }

    public static string EncryptSha512(string value)
    {
        using (var hash = SHA512.Create())
        {
            // The input is hashed as UTF-8. The 64 digest bytes become 128 hex digits, and x2
            // keeps leading zeros, so 0x0a gives "0a".
            var hashBytes = hash.ComputeHash(Encoding.UTF8.GetBytes(value));
            
            var result = new StringBuilder();
            foreach (var x in hashBytes)
            {
                result.Append($"{x:x2}");
            }

            return result.ToString();
        }
    }
}
