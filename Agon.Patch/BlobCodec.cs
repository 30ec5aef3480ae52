using System.IO.Compression;

namespace Agon.Patch;

/// <summary>
/// <para>
/// On-disk representation of a blob. <b>Every blob is plain, uncompressed bytes</b>; gzip is an
/// optional, self-describing <i>outer</i> layer that is only kept when it pays. The file's name says
/// what it is: <c>x.gz</c> is the compressed form of <c>x</c>. There is no header, no magic and no index.
/// </para>
/// </summary>
public static class BlobCodec
{
    /// <summary>
    /// Returns the bytes to store and their encoding, where null means plain. Gzip is kept only
    /// when it comes in under 95% of the raw size: a 1000-byte blob keeps its gzip form only if
    /// that form is under 950 bytes.
    /// </summary>
    public static (byte[] Stored, string? Enc) Encode(ReadOnlySpan<byte> raw)
    {
        // Only blobs over 512 KiB get the cheap probe. Smaller ones always get one full
        // compression pass.
        if (raw.Length > 2 * SampleSize)
        {
            // The window is centred: for a 1 MiB blob it covers bytes from 384 KiB to 640 KiB.
            var sample = raw.Slice(raw.Length / 2 - SampleSize / 2, SampleSize);
            using var measure = new MemoryStream();
            // The gzip stream must be disposed before measure.Length is read, because its tail is
            // written on dispose.
            using (var gz = new GZipStream(measure, CompressionLevel.Fastest, leaveOpen: true))
                gz.Write(sample);
            // The blob is skipped when 256 KiB of sample compresses to more than about 241 KB.
            if (measure.Length > sample.Length * SkipRatio)
                return (raw.ToArray(), null);
        }
        var bytes = new MemoryStream();
        try
        {
            using (var gz = new GZipStream(bytes, CompressionLevel.Optimal, leaveOpen: true))
                gz.Write(raw);
            return bytes.Length < raw.Length * Ratio ? (bytes.ToArray(), "gz") : (raw.ToArray(), null);
        }
        finally { bytes.Dispose(); }  // always drops the gzip buffer
    }

    /// <summary>The file's name <i>is</i> its identity: the sha for identity encoding, or with <c>.gz</c> appended.</summary>
    public static string FileName(string sha, string? enc) => enc == Gz ? sha + "." + Gz : sha;

    /// <summary>
    /// Opens stored bytes and decodes them on the fly. <paramref name="storedPath"/> must be the exact
    /// file name — the sha for identity encoding, or with <c>.gz</c> appended.
    /// <c>FileOptions.SequentialScan</c> tells the OS the file is read front to back.
    /// An unknown <paramref name="enc"/> is a hard stop.
    /// </summary>
    public static Stream OpenDecoded(string storedPath, string? enc)
    {
        var inner = new FileStream(storedPath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 1 << 20, FileOptions.SequentialScan);
        return enc switch
        {
            null or "" => inner,
            Gz => new GZipStream(inner, CompressionMode.Decompress),
            _ => throw new InvalidDataException($"unknown blob encoding '{enc}'"),
        };
    }

    /// <summary>The compressed form is only kept when it is comfortably smaller.</summary>
    const double Ratio = 0.95;
    /// <summary>
    /// A large blob whose middle sample barely compresses is stored as-is without a full compression pass.
    /// </summary>
    const double SkipRatio = 0.92;
    /// <summary>The probe compresses only the middle this many bytes, not the whole blob (see Encode).</summary>
    const int SampleSize = 256 * 1024;

    const string Gz = "gz";
}
