using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Jitbit.Utils;

public static class CryptoUtils
{
    /// <summary>
    /// AES with a key made from <paramref name="key"/> (any length, null allowed); a random IV leads the Base64 result. No password (null) stays null.
    /// </summary>
    public static string Encrypt(this string text, string key)
    {
        if (text == null)
            return null;
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key ?? ""));
        var iv = RandomNumberGenerator.GetBytes(16);
        return Convert.ToBase64String([.. iv, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(text), iv)]);
    }

    /// <summary>
    /// Throws when <paramref name="encrypted"/> was not made by <see cref="Encrypt"/> with the same key. No password (null) stays null.
    /// </summary>
    public static string Decrypt(string encrypted, string key)
    {
        if (encrypted == null)
            return null;
        var data = Convert.FromBase64String(encrypted);
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key ?? ""));
        return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
    }

    public static string MD5Hash(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));

    public static string SHA1Hash(string text) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(text)));

    private static readonly byte[] _pbkdf2Salt = "HelpDesk.PBKDF2Hash"u8.ToArray();

    /// <summary>
    /// Password and link hash: PBKDF2-SHA256, 64 hex characters (an old MD5 password hash has 32).
    /// </summary>
    public static string PBKDF2Hash(this string text) =>
        Convert.ToHexStringLower(Rfc2898DeriveBytes.Pbkdf2(text, _pbkdf2Salt, 10000, HashAlgorithmName.SHA256, 32));

    private const string Alphanumeric = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    private const string NonAlphanumeric = "!@#$%^&*()-_=+[]{};:,.?";

    /// <summary>
    /// Random letters and digits, with <paramref name="numberOfNonAlphanumericCharacters"/> of them replaced by punctuation.
    /// </summary>
    public static string GenerateRandomCode(int length = 8, int numberOfNonAlphanumericCharacters = 0)
    {
        var code = RandomNumberGenerator.GetItems<char>(Alphanumeric, length);
        foreach (var i in Enumerable.Range(0, length).OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).Take(numberOfNonAlphanumericCharacters))
            code[i] = NonAlphanumeric[RandomNumberGenerator.GetInt32(NonAlphanumeric.Length)];
        return new string(code);
    }

    public static string GetUID() => Guid.NewGuid().ToString("N");
}
