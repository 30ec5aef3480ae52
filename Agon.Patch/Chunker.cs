using System.Security.Cryptography;

namespace Agon.Patch;

/// <summary>
/// Content-defined chunking (a gear hash), so an edit to a large file re-ships only the chunks near the edit.
/// </summary>
public static class Chunker
{
    /// <summary>Files at or above this size are chunked.</summary>
    public const long ChunkThreshold = 32L * 1024 * 1024;  // 32 MiB
    public const int Min = 1 << 20;            // 1 MiB minimum chunk
    public const int Max = 16 * 1024 * 1024;   // 16 MiB maximum chunk
    /// <summary>
    /// The gear shift pushes each byte out of h after 64 steps, so the top bits depend only on
    /// roughly the last 64 bytes. That is what keeps a boundary in place when earlier bytes change.
    /// </summary>
    const ulong Mask = 0xFFFF_FC00_0000_0000UL;  // top 22 bits: a boundary about every 4 MiB past the minimum

    /// <summary>
    /// Changing Gear, Mask, Min or Max moves every boundary, so previously stored chunks would stop
    /// matching.
    /// </summary>
    static readonly ulong[] Gear = BuildGear();

    // SplitMix64 from a fixed seed, so the table — and so every chunk boundary — is reproducible.
    static ulong[] BuildGear()
    {
        var table = new ulong[256];
        var s = 4703815533584274499UL;
        for (var i = 0; i < 256; i++)
        {
            s += 11400714819323198485UL;
            ulong z = s;
            z = (z ^ (z >> 30)) * 13787848793156543929UL;
            z = (z ^ (z >> 27)) * 10723151780598845931UL;
            table[i] = z ^ (z >> 31);
        }
        return table;
    }

    /// <summary>
    /// Splits a stream into chunks and hashes the whole file in one pass. <paramref name="progress"/> is
    /// called with each count of bytes consumed.
    /// Boundaries are decided bytewise, so feeding the gear directly from the read buffer is exact.
    /// </summary>
    public static (List<Chunk> Chunks, string FileSha256) Split(Stream s, Action<long>? progress = null)
    {
        var chunks = new List<Chunk>();
        using var whole = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var cur = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[4 << 20];
        long offset = 0;             // start of the current chunk
        long pos = 0;                // bytes consumed in total
        int len = 0;                 // length of the current chunk so far
        var h = 0uL;
        while (true)
        {
            var n = s.Read(buf, 0, buf.Length);
            if (n <= 0) break;
            whole.AppendData(buf, 0, n);
            var runStart = 0;        // start of the run not yet fed to cur (runs span chunk boundaries)
            for (var j = 0; j < n; j++)
            {
                h = (h << 1) + Gear[buf[j]];
                len++;
                // No cut is made before 1 MiB, even on a hash match, and a cut is forced at 16
                // MiB. Every chunk except the last is therefore between Min and Max.
                if (len >= Min && ((h & Mask) == 0 || len >= Max))
                {
                    // Only the part of this buffer up to and including byte j belongs to the chunk
                    // being closed.
                    cur.AppendData(buf, runStart, j + 1 - runStart);
                    chunks.Add(new Chunk(offset, len, Hash.Hex(cur.GetHashAndReset())));
                    offset += len;
                    len = 0;
                    // The hash is reset so that the next chunk's boundaries do not depend on bytes
                    // before it.
                    h = 0;
                    runStart = j + 1;
                }
            }
            // The unclosed tail is fed now because the next Read overwrites buf.
            if (runStart < n) cur.AppendData(buf, runStart, n - runStart);
            pos += n;
            progress?.Invoke(n);     // per read, not per file: this is what makes the bar move
        }
        // The final chunk may be shorter than Min. An empty stream yields no chunks and the
        // SHA-256 of zero bytes.
        if (len > 0) chunks.Add(new Chunk(offset, len, Hash.Hex(cur.GetHashAndReset())));
        return (chunks, Hash.Hex(whole.GetHashAndReset()));
    }

    public static (List<Chunk> Chunks, string FileSha256) SplitFile(string path, Action<long>? progress = null)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, Min, FileOptions.SequentialScan);
        return Split(fs, progress);
    }
}
