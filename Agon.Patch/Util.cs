using System.Security.Cryptography;
using System.Text;

namespace Agon.Patch;

public static class Hash
{
    /// <summary>
    /// Lower-case hex of a raw digest, undelimited.
    /// </summary>
    public static string Hex(byte[] b) => Convert.ToHexStringLower(b);

    public static string Sha256(byte[] data) => Hex(SHA256.HashData(data));
    public static string Sha256(ReadOnlySpan<byte> data) => Hex(SHA256.HashData(data));
    public static string Sha256Text(string s) => Sha256(Encoding.UTF8.GetBytes(s));

    /// <summary>
    /// Streams the file through SHA-256 without holding it in memory. Progress is reported per read.
    /// </summary>
    public static string Sha256File(string path, Action<long>? progress = null)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 1 << 20, FileOptions.SequentialScan);
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[1 << 20];
        int n;
        // Progress receives each read's byte count, at most 1 MiB, and never a running total.
        while ((n = fs.Read(buf, 0, buf.Length)) > 0) { h.AppendData(buf, 0, n); progress?.Invoke(n); }
        return Hex(h.GetHashAndReset());
    }
}

public static class Files
{
    /// <summary>Writes to a temporary file then renames, so readers never see a half-written document.</summary>
    public static void WriteAtomic(string path, byte[] data)
    {
        // The full path is taken first so that a bare file name still yields its directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temp name includes the process id so that concurrent processes writing one path use
        // separate files.
        var tmp = path + ".tmp-" + Environment.ProcessId;
        // FileMode.Create truncates any temp file left by an earlier run with the same process id.
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            fs.Write(data);
        // The temp file sits beside the target, so the move is a rename within one directory that
        // replaces the old document.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Writes the text as UTF-8 without a BOM.</summary>
    public static void WriteAtomic(string path, string text) => WriteAtomic(path, new UTF8Encoding(false).GetBytes(text));
}
