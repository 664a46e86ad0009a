using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Talrarix.Launcher.Auth;

public sealed class AesFileTokenStore : MarkerTokenStore
{
    public AesFileTokenStore(string folder) : base(folder) { }

    private string FilePath => Path.Combine(Folder, "session.dat");

    private string SecretPath => Path.Combine(Folder, "session.key");

    /// <summary>
    /// The seed from machine name, user name and profile path. It salts the keys, so a file copied
    /// to another machine or user fails the MAC check and is cleared; alone it reads only a session
    /// saved before the secret existed.
    /// </summary>
    private static byte[] Seed()
    {
        var seed = "ValreTor.Launcher|" + Environment.MachineName + "|" + Environment.UserName + "|" +
                   Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return SHA256.HashData(Encoding.UTF8.GetBytes(seed));
    }

    /// <summary>
    /// Separate AES and HMAC keys from a random 32-byte secret kept owner-only beside the session,
    /// made on first use.
    /// </summary>
    private (byte[] Aes, byte[] Mac) Keys()
    {
        if (!File.Exists(SecretPath))
        {
            File.WriteAllBytes(SecretPath, RandomNumberGenerator.GetBytes(32));
            Restrict(SecretPath);
        }
        var secret = File.ReadAllBytes(SecretPath);
        var salt = Seed();
        return (HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt, "aes"u8.ToArray()),
                HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, salt, "mac"u8.ToArray()));
    }

    public override void Save(string refreshToken)
    {
        if (string.IsNullOrEmpty(refreshToken)) return;
        try
        {
            Directory.CreateDirectory(Folder);
            var key = Keys();
            var plain = Encoding.UTF8.GetBytes(refreshToken);
            using var aes = Aes.Create();
            aes.Key = key.Aes;
            aes.GenerateIV();
            var iv = aes.IV;
            var enc = aes.EncryptCbc(plain, iv, PaddingMode.PKCS7);
            // Stored layout is 16-byte IV, then ciphertext, then a 32-byte HMAC over IV and
            // ciphertext.
            var ivEnc = iv.Concat(enc).ToArray();
            var mac = HMACSHA256.HashData(key.Mac, ivEnc);
            File.WriteAllBytes(FilePath, ivEnc.Concat(mac).ToArray());
            Restrict(FilePath);
            WriteMarker();
        }
        catch
        {
            // ignore failures while saving credentials
        }
    }

    public override string? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var blob = File.ReadAllBytes(FilePath);
            var key = Keys();
            // The minimum length is 16 bytes of IV, one 16-byte cipher block and the 32-byte MAC.
            if (blob.Length < 64) return null;
            var ivEnc = blob[..^32];
            var mac = blob[^32..];
            // A session saved under the seed alone is read once and saved again under the secret.
            var legacy = !CryptographicOperations.FixedTimeEquals(mac, HMACSHA256.HashData(key.Mac, ivEnc));
            if (legacy) key = (Seed(), Seed());
            // The MAC is verified in fixed time before decrypting, and a mismatch deletes the
            // file.
            if (!CryptographicOperations.FixedTimeEquals(mac, HMACSHA256.HashData(key.Mac, ivEnc)))
            {
                Clear();
                return null;
            }

            using var aes = Aes.Create();
            aes.Key = key.Aes;
            var token = Encoding.UTF8.GetString(aes.DecryptCbc(ivEnc[16..], ivEnc[..16], PaddingMode.PKCS7));
            if (legacy) Save(token);
            return token;
        }
        catch
        {
            Clear();
            return null;
        }
    }

    public override void Clear()
    {
        try
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
        catch
        {
        }

        // The marker is cleared even if deleting the file failed.
        ClearMarker();
    }
}
