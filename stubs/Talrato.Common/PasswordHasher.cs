// Stand-in for the maker's Talrato.Common library, which no registry serves: written from its callers in Talrato.Fms.Common.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Talrato.Common;

public static class PasswordHasher
{
    /// <summary>
    /// AES with key and IV derived from the key string, so the same text always gives the same
    /// Base64 ciphertext (callers compare ciphertexts in queries). Empty or null gives "".
    /// </summary>
    public static string Encrypt(string text, string key)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        using var aes = Create(key);
        return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV));
    }

    /// <summary>
    /// "" when the text is empty, null or not a ciphertext of this key.
    /// </summary>
    public static string Decrypt(string cipherText, string key)
    {
        if (string.IsNullOrEmpty(cipherText))
        {
            return string.Empty;
        }
        try
        {
            using var aes = Create(key);
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipherText), aes.IV));
        }
        catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
        {
            return string.Empty;
        }
    }

    public static string GenerateSHA256String(string text)
    {
        return GenerateSHA256String(Encoding.UTF8.GetBytes(text ?? string.Empty));
    }

    /// <summary>
    /// Lower-case hex of the SHA-256 of the bytes.
    /// </summary>
    public static string GenerateSHA256String(byte[] bytes)
    {
        return Convert.ToHexStringLower(SHA256.HashData(bytes ?? Array.Empty<byte>()));
    }

    private static Aes Create(string key)
    {
        var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        aes.IV = MD5.HashData(Encoding.UTF8.GetBytes(key));
        return aes;
    }
}
