namespace Agon.Patch;

/// <summary>A channel document — what the client polls.</summary>
public sealed class Channel
{
    public int Format { get; set; } = 1;
    public string Product { get; set; } = "";
    public long Serial { get; set; }
    public string Created { get; set; } = "";
    public string Latest { get; set; } = "";
    /// <summary>
    /// Launcher, Server and BaseUrl have no default, so they stay null unless set and are then left
    /// out of the written JSON.
    /// </summary>
    public LauncherInfo Launcher { get; set; }
    public ServerInfo Server { get; set; }

    /// <summary>Where the channel's files live.</summary>
    public string BaseUrl { get; set; }

    public string ManifestPath { get; set; } = "";

    /// <summary>Content hash of the manifest.</summary>
    public string ManifestSha256 { get; set; } = "";
}

public sealed class LauncherInfo
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string Version { get; set; } = "";
}

public sealed class ServerInfo
{
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string ConfigPath { get; set; }
    public string ConfigTemplate { get; set; }
}

/// <summary>One version's complete file list.</summary>
public sealed class Manifest
{
    public int Format { get; set; } = 1;
    public string Product { get; set; } = "";
    public string Version { get; set; } = "";
    public string Created { get; set; } = "";
    /// <summary>
    /// Previous and Notes are also null by default and are omitted when unset.
    /// </summary>
    public string Previous { get; set; }
    public LaunchInfo Launch { get; set; } = new();
    public NotesRef Notes { get; set; }
    public List<FileEntry> Files { get; set; } = new();
    public long TotalSize { get; set; }
}

public sealed class LaunchInfo
{
    public string Exe { get; set; } = "";
    public List<string> Args { get; set; } = new();
    public List<Prereq> Prereqs { get; set; } = new();
}

public sealed class Prereq
{
    public string Path { get; set; } = "";
    public string Args { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public bool Elevate { get; set; }
}

/// <summary>Reference to the release notes.</summary>
public sealed class NotesRef
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
}

/// <summary>
/// Exactly one of Blob or Chunks is set. Both default to null, so the unused one is omitted from
/// the JSON.
/// </summary>
public sealed class FileEntry
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }

    /// <summary>One blob holding the whole file (small files). Null for chunked entries.</summary>
    public BlobRef Blob { get; set; }

    /// <summary>Chunk list for a large file (present instead of <see cref="Blob"/>).</summary>
    public List<ChunkRef> Chunks { get; set; }
}

/// <summary>A stored blob.</summary>
public sealed class BlobRef
{
    public string Path { get; set; } = "";
    public long Size { get; set; }

    /// <summary>
    /// Encoding of the stored blob. Null means plain, uncompressed bytes; <c>gz</c> means gzip
    /// (see <see cref="BlobCodec.FileName"/>).
    /// </summary>
    public string Enc { get; set; }
}

/// <summary>One content-defined chunk of a large file.</summary>
public sealed class ChunkRef
{
    public long Offset { get; set; }
    /// <summary>
    /// An int suffices because a chunk never exceeds Chunker.Max, which is 16 MiB.
    /// </summary>
    public int Length { get; set; }
    public string Sha256 { get; set; } = "";

    /// <summary>The stored chunk.</summary>
    public BlobRef Blob { get; set; } = new();
}

/// <summary>Server status.</summary>
public sealed class ServerStatus
{
    public string State { get; set; } = "up";
    public string Message { get; set; }
    public string Updated { get; set; }
}

/// <summary>Signature of a document, kept outside the document.</summary>
public sealed class SignatureFile
{
    /// <summary>
    /// By default this names the only algorithm that Signing.Verify accepts.
    /// </summary>
    public string Alg { get; set; } = Signing.Alg;
    public string KeyId { get; set; } = "";
    public string Sig { get; set; } = "";
}

/// <summary>The tokens document: every token issued, live or revoked.</summary>
public sealed class TokenStore
{
    public List<TokenRecord> Tokens { get; set; } = new();
}

/// <summary>
/// Only a hash of the token is kept, never its text. Revoking sets a flag rather than removing the
/// record.
/// </summary>
public sealed class TokenRecord
{
    /// <summary>Who the token is for.</summary>
    public string Name { get; set; } = "";
    /// <summary>SHA-256 of the token text, per <see cref="Tokens.HashOf"/>.</summary>
    public string Sha256 { get; set; } = "";
    public string Issued { get; set; } = "";
    public bool Revoked { get; set; }
}
