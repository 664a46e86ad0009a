using SharpCompress.Compressors.LZMA;

namespace Talrarix.Launcher.Updater.Lzma;

/// <summary>
/// The LZMA-alone (.lzma) container the chunks are stored in: 5 property bytes, the uncompressed
/// size as 8 little-endian bytes (-1 when unknown, the stream then ends with an end marker), then
/// the LZMA data. The decoding itself is SharpCompress's.
/// </summary>
public static class LzmaAloneDecoder
{
    /// <param name="outSize">The uncompressed size, or -1 to take the one in the header.</param>
    public static byte[] Decode(byte[] data, long outSize)
    {
        if (data.Length < 13) throw new InvalidDataException("lzma_header_truncated");
        if (outSize < 0) outSize = BitConverter.ToInt64(data, 5);
        using var input = new MemoryStream(data, 13, data.Length - 13);
        using var lzma = new LzmaStream(data[..5], input, data.Length - 13, outSize);
        using var output = new MemoryStream(outSize > 0 ? (int)outSize : 0);
        lzma.CopyTo(output);
        if (outSize >= 0 && output.Length != outSize) throw new InvalidDataException("lzma_size_mismatch");
        return output.ToArray();
    }
}
