// Stand-in for the download feed's publishing side (the CDN's build pipeline): turns a build
// folder into a signed, chunked feed folder in the format UpdateEngine reads.
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharpCompress.Compressors.LZMA;

namespace Talrarix.Launcher.Stubs;

public static class FeedPublisher
{
    /// <summary>
    /// Publishes <paramref name="buildFolder"/> as <paramref name="version"/> of
    /// <paramref name="platform"/> (a platform id or a launcher channel platform) on
    /// <paramref name="channel"/>, and returns the signing key's modulus (base64), which is what
    /// the launcher's publicKeyModulusBase64 takes. The key is made on the first publish and kept
    /// in the feed folder (never served).
    /// </summary>
    public static string Publish(string buildFolder, string feedFolder, string platform, string channel, string version,
        int chunkSize = 4 << 20, IDictionary<string, string>? notes = null)
    {
        buildFolder = Path.GetFullPath(buildFolder).TrimEnd('/', '\\');
        var chunks = new JObject();
        var files = new JArray();
        foreach (var path in Directory.EnumerateFileSystemEntries(buildFolder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var info = new FileInfo(path);
            string relative = Path.GetRelativePath(buildFolder, path).Replace('\\', '/');
            if (info.LinkTarget != null) { files.Add(new JObject { ["path"] = relative, ["link"] = info.LinkTarget }); continue; }
            if (info.Attributes.HasFlag(FileAttributes.Directory)) continue;
            byte[] data = File.ReadAllBytes(path);
            var fileChunks = new JArray();
            for (int offset = 0; offset < data.Length; offset += chunkSize)
            {
                var raw = data.AsSpan(offset, Math.Min(chunkSize, data.Length - offset));
                string sha = Hex(SHA256.HashData(raw));
                string chunkPath = Path.Combine(feedFolder, "chunks", sha[..2], sha + ".lz");
                if (!File.Exists(chunkPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(chunkPath)!);
                    File.WriteAllBytes(chunkPath, Compress(raw));
                }
                chunks[sha] = new FileInfo(chunkPath).Length;
                fileChunks.Add(new JArray(sha, raw.Length));
            }
            int mode = OperatingSystem.IsWindows() ? 0x1A4 : (int)File.GetUnixFileMode(path);
            files.Add(new JObject { ["path"] = relative, ["size"] = data.Length, ["sha256"] = Hex(SHA256.HashData(data)), ["mode"] = mode, ["chunks"] = fileChunks });
        }

        string buildId = version + "-" + Hex(SHA256.HashData(Encoding.UTF8.GetBytes(files.ToString(Formatting.None))))[..12];
        var manifest = new JObject
        {
            ["schema"] = "blackpoint-update-manifest-v1",
            ["codec"] = "lzma-alone",
            ["version"] = version,
            ["build_id"] = buildId,
            ["root"] = Path.GetFileName(buildFolder),
            ["chunks"] = chunks,
            ["files"] = files
        };
        byte[] manifestBytes = Encoding.UTF8.GetBytes(manifest.ToString(Formatting.Indented));
        string manifestRelative = "manifests/" + platform + "/" + version + ".json";
        Write(Path.Combine(feedFolder, manifestRelative), manifestBytes);

        var pointer = new JObject
        {
            ["schema"] = "blackpoint-update-channel-v1",
            ["platform"] = platform,
            ["channel"] = channel,
            ["version"] = version,
            ["build_id"] = buildId,
            ["manifest"] = manifestRelative,
            ["manifest_sha256"] = Hex(SHA256.HashData(manifestBytes)),
            ["notes"] = JObject.FromObject(notes ?? new Dictionary<string, string>())
        };
        byte[] pointerBytes = Encoding.UTF8.GetBytes(pointer.ToString(Formatting.Indented));
        string pointerPath = Path.Combine(feedFolder, "channels", channel, platform + ".json");
        using var key = SigningKey(feedFolder);
        Write(pointerPath + ".sig", Encoding.ASCII.GetBytes(Convert.ToBase64String(
            key.SignData(pointerBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))));
        Write(pointerPath, pointerBytes);
        return Convert.ToBase64String(key.ExportParameters(false).Modulus!);
    }

    /// <summary>The feed's signing key, made once (RSA 2048, exponent 65537) and kept as PEM.</summary>
    public static RSA SigningKey(string feedFolder)
    {
        string path = Path.Combine(feedFolder, "signing-key.pem");
        var rsa = RSA.Create();
        if (File.Exists(path)) { rsa.ImportFromPem(File.ReadAllText(path)); return rsa; }
        rsa.KeySize = 2048;
        Directory.CreateDirectory(feedFolder);
        File.WriteAllText(path, rsa.ExportRSAPrivateKeyPem());
        return rsa;
    }

    /// <summary>LZMA-alone: the 5 property bytes, the size as 8 little-endian bytes, the data.</summary>
    static byte[] Compress(ReadOnlySpan<byte> raw)
    {
        using var output = new MemoryStream();
        var body = new MemoryStream();
        byte[] properties;
        using (var lzma = new LzmaStream(new LzmaEncoderProperties(false), false, body))
        {
            properties = lzma.Properties;
            lzma.Write(raw);
        }
        output.Write(properties);
        output.Write(BitConverter.GetBytes((long)raw.Length));
        output.Write(body.ToArray());
        return output.ToArray();
    }

    static void Write(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path + ".tmp", bytes);
        File.Move(path + ".tmp", path, true);
    }

    static string Hex(byte[] bytes) => Convert.ToHexStringLower(bytes);
}
