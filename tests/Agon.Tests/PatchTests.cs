using System.Text;
using Agon.Patch;
using Xunit;

namespace Agon.Tests;

public class PatchTests
{
    static byte[] Random(int size, int seed) { var b = new byte[size]; new Random(seed).NextBytes(b); return b; }

    [Fact]
    public void Signing_verifies_a_signed_document_and_refuses_tampering_foreign_keys_and_malformed_files()
    {
        var (priv, pub) = Signing.Generate();
        var doc = Encoding.UTF8.GetBytes("{\"serial\": 1}");
        var sig = Json.Bytes(Signing.Sign(doc, priv));
        Assert.True(Signing.Verify(doc, sig, pub, out var ok));
        Assert.Equal("ok", ok);

        Assert.False(Signing.Verify(Encoding.UTF8.GetBytes("{\"serial\": 2}"), sig, pub, out var why));
        Assert.Equal("signature does not match the content", why);
        Assert.False(Signing.Verify(doc, sig, Signing.Generate().publicPem, out why));
        Assert.StartsWith("signed by unknown key " + Signing.KeyId(pub), why);
        Assert.False(Signing.Verify(doc, "not json"u8.ToArray(), pub, out why));
        Assert.StartsWith("malformed signature: ", why);
    }

    [Fact]
    public void BlobCodec_keeps_gzip_only_when_it_pays_and_decodes_by_name()
    {
        var dir = Directory.CreateTempSubdirectory("agon-blob-").FullName;
        try
        {
            var text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("the same line again\n", 5000)));
            var (stored, enc) = BlobCodec.Encode(text);
            Assert.Equal("gz", enc);
            Assert.True(stored.Length < text.Length);
            var path = Path.Combine(dir, BlobCodec.FileName(Hash.Sha256(text), enc));
            Assert.EndsWith(".gz", path);
            File.WriteAllBytes(path, stored);
            using (var s = BlobCodec.OpenDecoded(path, enc))
            using (var back = new MemoryStream()) { s.CopyTo(back); Assert.Equal(text, back.ToArray()); }

            var noise = Random(600 * 1024, 1);   // past the probe's threshold: not worth compressing
            Assert.Null(BlobCodec.Encode(noise).Enc);
            Assert.Throws<InvalidDataException>(() => BlobCodec.OpenDecoded(path, "zstd"));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Chunker_covers_the_stream_and_an_edit_in_the_middle_changes_only_the_chunks_near_it()
    {
        var data = Random(40 << 20, 2);
        var (chunks, sha) = Chunker.Split(new MemoryStream(data));
        Assert.Equal(Hash.Sha256(data), sha);
        Assert.Equal(0, chunks[0].Offset);
        for (var i = 1; i < chunks.Count; i++) Assert.Equal(chunks[i - 1].Offset + chunks[i - 1].Length, chunks[i].Offset);
        Assert.Equal(data.Length, chunks[^1].Offset + chunks[^1].Length);
        Assert.All(chunks.SkipLast(1), c => Assert.InRange(c.Length, Chunker.Min, Chunker.Max));
        Assert.True(chunks.Count > 4);

        data[data.Length / 2] ^= 0xff;
        var edited = Chunker.Split(new MemoryStream(data)).Chunks;
        var changed = edited.Where(c => !chunks.Contains(c)).ToList();
        Assert.InRange(changed.Count, 1, 2);
        Assert.All(changed, c => Assert.InRange(data.Length / 2 - c.Offset, -Chunker.Max, Chunker.Max));
    }

    [Fact]
    public void PathRules_resolves_under_the_root_and_refuses_escapes_and_the_reserved_folder()
    {
        var root = Path.Combine(Path.GetTempPath(), "agon-root");
        Assert.Equal(Path.Combine(root, "data", "a.txt"), PathRules.Under(root, "data\\a.txt"));
        Assert.Equal("data/a.txt", PathRules.Key("Data/A.TXT"));
        foreach (var bad in new[] { "../x", "a/../../x", "/etc/passwd", "C:x", "a//b", "a/./b", "a.", ".agon", ".AGON/manifest.json", "" })
            Assert.Throws<InvalidDataException>(() => PathRules.Under(root, bad));
    }

    [Fact]
    public void Tokens_have_five_hex_groups_and_hash_trimmed()
    {
        var t = Tokens.NewToken();
        Assert.Matches("^agon-([0-9a-f]{8}-){4}[0-9a-f]{8}$", t);
        Assert.NotEqual(t, Tokens.NewToken());
        Assert.Equal(Hash.Sha256Text(t), Tokens.HashOf($"  {t}\n"));
    }
}
