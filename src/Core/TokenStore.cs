using System.Security.Cryptography;
using System.Text;

namespace MiteTec.Agent.Core;

/// <summary>
/// The link with the server, kept in the data folder in encrypted form (AES-GCM, key
/// derived with SHA-256).
/// </summary>
public sealed class TokenStore
{
    private readonly string _file;
    private readonly byte[] _key;

    /// <summary>
    /// The key a licensed copy uses, derived from the hardware serial and the licence key.
    /// </summary>
    public TokenStore(AgentPaths paths, string hardwareSerial, string licenseKey)
        : this(paths.TokenFile, $"MiteTec|{hardwareSerial}|{licenseKey}")
    {
    }

    /// <summary>
    /// The sign-in of an account holder, kept in the data folder. The key does not depend
    /// on the laptop.
    /// </summary>
    public static TokenStore ForAccount(AgentPaths paths) => new(Path.Combine(paths.DataFolder, "account.bin"), "MiteTec|account-sign-in");

    /// <summary>Kept apart from the account sign-in.</summary>
    public static TokenStore ForFreeVersion(AgentPaths paths) => new(Path.Combine(paths.DataFolder, "free.bin"), "MiteTec|free-version");

    private TokenStore(string file, string keyMaterial)
    {
        _file = file;
        // SHA-256 gives exactly 32 bytes, an AES-256 key. Each store has its own key material, so
        // one store's file does not decrypt under another's key.
        _key = SHA256.HashData(Encoding.UTF8.GetBytes(keyMaterial));
    }

    public string? Read()
    {
        if (!File.Exists(_file)) return null;
        try
        {
            var raw = File.ReadAllBytes(_file);
            // The layout is a 12-byte nonce, a 16-byte tag, then ciphertext as long as the token.
            // A 40-byte token makes a 68-byte file. Under 28 bytes cannot hold nonce and tag.
            if (raw.Length < 28) return null;
            var nonce = raw[..12];
            var tag = raw[12..28];
            var cipher = raw[28..];
            var plain = new byte[cipher.Length];
            using var aes = new AesGcm(_key, 16);
            // A different key or altered bytes throw CryptographicException, read as no token. For
            // a licensed copy, a new serial or licence key makes the old file unreadable.
            aes.Decrypt(nonce, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public void Save(string token)
    {
        var plain = Encoding.UTF8.GetBytes(token);
        // A fresh nonce on every save. GCM must never reuse a nonce under one key.
        var nonce = RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plain.Length];
        using var aes = new AesGcm(_key, 16);
        aes.Encrypt(nonce, plain, cipher, tag);

        // This order must match the slicing in Read.
        var file = nonce.Concat(tag).Concat(cipher).ToArray();
        File.WriteAllBytes(_file, file);
    }

    public void Clear()
    {
        if (File.Exists(_file)) File.Delete(_file);
    }
}
