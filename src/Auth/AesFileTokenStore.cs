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

    /// <summary>
    /// The key is derived from machine name, user name and profile path, so a file copied to
    /// another machine or user fails the MAC check and is cleared.
    /// </summary>
    private static byte[] Key()
    {
        var seed = "ValreTor.Launcher|" + Environment.MachineName + "|" + Environment.UserName + "|" +
                   Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return SHA256.HashData(Encoding.UTF8.GetBytes(seed));
    }

    public override void Save(string refreshToken)
    {
        if (string.IsNullOrEmpty(refreshToken)) return;
        try
        {
            Directory.CreateDirectory(Folder);
            var key = Key();
            var plain = Encoding.UTF8.GetBytes(refreshToken);
            using var aes = Aes.Create();
            aes.Key = key;
            aes.GenerateIV();
            var iv = aes.IV;
            var enc = aes.EncryptCbc(plain, iv, PaddingMode.PKCS7);
            // Stored layout is 16-byte IV, then ciphertext, then a 32-byte HMAC over IV and
            // ciphertext.
            var ivEnc = iv.Concat(enc).ToArray();
            var mac = HMACSHA256.HashData(key, ivEnc);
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
            var key = Key();
            // The minimum length is 16 bytes of IV, one 16-byte cipher block and the 32-byte MAC.
            if (blob.Length < 64) return null;
            var ivEnc = blob[..^32];
            var mac = blob[^32..];
            // The MAC is verified in fixed time before decrypting, and a mismatch deletes the
            // file.
            if (!CryptographicOperations.FixedTimeEquals(mac, HMACSHA256.HashData(key, ivEnc)))
            {
                Clear();
                return null;
            }

            using var aes = Aes.Create();
            aes.Key = key;
            return Encoding.UTF8.GetString(aes.DecryptCbc(ivEnc[16..], ivEnc[..16], PaddingMode.PKCS7));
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
