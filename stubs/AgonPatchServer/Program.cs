// Stand-in for the patch server and its publisher tools: a small working replacement that serves and
// fills the layout of shared/PROTOCOL.md through Agon.Patch's own calls. Not the real server.
using System.Net;
using Agon.Patch;

namespace AgonPatchServer;

/// <summary>
/// Runs a command-line publisher and server that dispatch on the first positional argument and the
/// positional count; each "--name value" pair is collected under its name, the last value wins
/// where only one is read, and a trailing lone "--name" counts as positional. Publish puts every
/// file of the game folder into content-named blobs under the root, splitting large ones into
/// chunks. It then writes the manifest and channel.json, each with a signature file beside it. The
/// channel serial is one more than the previous channel's. Serve keeps a Server running until
/// Ctrl+C. Whenever tokens.json exists, that server asks for an X-Agon-Token header whose hash
/// matches a record that is not revoked, and it answers 404 for tokens.json itself.
/// </summary>
public static class Program
{
    const string Usage = """
        usage: AgonPatchServer keygen DIR
               AgonPatchServer publish GAMEDIR ROOT --version V [--key PRIVATE.pem] [--product P]
                   [--exe PATH] [--arg A]... [--notes FILE.md] [--prereq PATH[|ARGS]]... [--prereq-elevated PATH[|ARGS]]...
                   [--host H --port N [--config-path PATH --config-template TEXT]]
                   [--launcher FILE --launcher-version V]
               AgonPatchServer token ROOT NAME
               AgonPatchServer status ROOT STATE [MESSAGE]
               AgonPatchServer serve ROOT [--port N]
        """;

    public static int Main(string[] args)
    {
        var (pos, opt) = Parse(args);
        switch (pos.FirstOrDefault(), pos.Count)
        {
            case ("keygen", 2):
                var (priv, pub) = Signing.Generate();
                Files.WriteAtomic(Path.Combine(pos[1], "agon-release-private.pem"), priv);
                Files.WriteAtomic(Path.Combine(pos[1], "agon-release-public.pem"), pub);
                Console.WriteLine($"key {Signing.KeyId(pub)} written to {pos[1]}");
                return 0;
            case ("publish", 3):
                Publish(pos[1], pos[2], opt);
                return 0;
            case ("token", 3):
                Console.WriteLine(Token(pos[1], pos[2]));
                return 0;
            case ("status", 3 or 4):
                Json.Save(Path.Combine(pos[1], "status.json"),
                    new ServerStatus { State = pos[2], Message = pos.ElementAtOrDefault(3), Updated = Now });
                return 0;
            case ("serve", 2):
                var port = int.Parse(One(opt, "port") ?? "8085");
                using (new Server(pos[1], port))
                {
                    Console.WriteLine($"serving {Path.GetFullPath(pos[1])} on http://127.0.0.1:{port}/ (Ctrl+C stops)");
                    var stop = new ManualResetEventSlim();
                    Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
                    stop.Wait();
                }
                return 0;
            default:
                Console.Error.WriteLine(Usage);
                return 2;
        }
    }

    static string Now => DateTime.UtcNow.ToString("O");

    static (List<string> Pos, Dictionary<string, List<string>> Opt) Parse(string[] a)
    {
        var pos = new List<string>();
        var opt = new Dictionary<string, List<string>>();
        for (var i = 0; i < a.Length; i++)
            if (a[i].StartsWith("--") && i + 1 < a.Length)
            {
                if (!opt.TryGetValue(a[i][2..], out var l)) opt[a[i][2..]] = l = new();
                l.Add(a[++i]);
            }
            else pos.Add(a[i]);
        return (pos, opt);
    }

    static List<string> All(Dictionary<string, List<string>> o, string k) => o.TryGetValue(k, out var l) ? l : new();
    static string? One(Dictionary<string, List<string>> o, string k) => All(o, k).LastOrDefault();

    /// <summary>Stores every file of the game folder, then writes and signs its manifest, notes and the next channel.</summary>
    static void Publish(string gameDir, string root, Dictionary<string, List<string>> o)
    {
        var version = One(o, "version") ?? throw new ArgumentException("publish needs --version");
        var key = File.ReadAllText(One(o, "key") ?? Path.Combine(AppContext.BaseDirectory, "agon-release-private.pem"));
        var chPath = Path.Combine(root, "channel.json");
        var old = File.Exists(chPath) ? Json.Load<Channel>(chPath) : null;
        var product = One(o, "product") ?? "agon-prealpha";
        var m = new Manifest
        {
            Product = product, Version = version, Created = Now, Previous = old?.Latest,
            Launch = new LaunchInfo { Exe = One(o, "exe") ?? "", Args = All(o, "arg") },
        };
        foreach (var file in Directory.EnumerateFiles(gameDir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var e = new FileEntry { Path = PathRules.Normalize(Path.GetRelativePath(gameDir, file)), Size = new FileInfo(file).Length };
            if (e.Size >= Chunker.ChunkThreshold)
            {
                var (chunks, sha) = Chunker.SplitFile(file);
                e.Sha256 = sha;
                using var fs = File.OpenRead(file);
                e.Chunks = chunks.Select(c =>
                {
                    var buf = new byte[c.Length];
                    fs.Position = c.Offset;
                    fs.ReadExactly(buf);
                    return new ChunkRef { Offset = c.Offset, Length = c.Length, Sha256 = c.Sha256, Blob = Store(root, buf, c.Sha256) };
                }).ToList();
            }
            else
            {
                var raw = File.ReadAllBytes(file);
                e.Sha256 = Hash.Sha256(raw);
                e.Blob = Store(root, raw, e.Sha256);
            }
            m.Files.Add(e);
            m.TotalSize += e.Size;
        }
        foreach (var (spec, elevate) in All(o, "prereq").Select(s => (s, false)).Concat(All(o, "prereq-elevated").Select(s => (s, true))))
        {
            var parts = spec.Split('|', 2);
            var f = m.Files.Single(f => PathRules.Key(f.Path) == PathRules.Key(parts[0]));
            m.Launch.Prereqs.Add(new Prereq { Path = f.Path, Args = parts.ElementAtOrDefault(1) ?? "", Sha256 = f.Sha256, Elevate = elevate });
        }
        if (One(o, "notes") is { } notes)
        {
            var bytes = File.ReadAllBytes(notes);
            m.Notes = new NotesRef { Path = $"notes/{version}.md", Sha256 = Hash.Sha256(bytes) };
            Files.WriteAtomic(Path.Combine(root, m.Notes.Path), bytes);
        }
        var mBytes = Json.Bytes(m);
        var ch = new Channel
        {
            Product = product, Serial = (old?.Serial ?? 0) + 1, Created = Now, Latest = version,
            ManifestPath = $"manifests/{version}.json", ManifestSha256 = Hash.Sha256(mBytes),
        };
        WriteSigned(root, ch.ManifestPath, mBytes, key);
        if (One(o, "host") is { } host)
            ch.Server = new ServerInfo { Host = host, Port = int.Parse(One(o, "port") ?? "0"),
                                         ConfigPath = One(o, "config-path"), ConfigTemplate = One(o, "config-template") };
        if (One(o, "launcher") is { } exe)
        {
            var lv = One(o, "launcher-version") ?? throw new ArgumentException("--launcher needs --launcher-version");
            var rel = $"launcher/{lv}/AgonLauncher.exe";
            var bytes = File.ReadAllBytes(exe);
            Files.WriteAtomic(Path.Combine(root, rel), bytes);
            ch.Launcher = new LauncherInfo { Path = rel, Size = bytes.Length, Sha256 = Hash.Sha256(bytes), Version = lv };
        }
        WriteSigned(root, "channel.json", Json.Bytes(ch), key);
        Console.WriteLine($"published {version} ({m.Files.Count} files, {m.TotalSize:N0} bytes) as serial {ch.Serial}");
    }

    /// <summary>Stores the bytes once under their blob name; the returned reference is what the manifest holds.</summary>
    static BlobRef Store(string root, byte[] raw, string sha)
    {
        var (stored, enc) = BlobCodec.Encode(raw);
        var rel = "blobs/" + BlobCodec.FileName(sha, enc);
        if (!File.Exists(Path.Combine(root, rel))) Files.WriteAtomic(Path.Combine(root, rel), stored);
        return new BlobRef { Path = rel, Size = stored.Length, Enc = enc };
    }

    static void WriteSigned(string root, string rel, byte[] bytes, string privatePem)
    {
        Files.WriteAtomic(Path.Combine(root, rel), bytes);
        Files.WriteAtomic(Path.Combine(root, rel + ".sig"), Json.Bytes(Signing.Sign(bytes, privatePem)));
    }

    /// <summary>Issues a new token and records only its hash.</summary>
    public static string Token(string root, string name)
    {
        var path = Path.Combine(root, "tokens.json");
        var store = File.Exists(path) ? Json.Load<TokenStore>(path) : new TokenStore();
        var token = Tokens.NewToken();
        store.Tokens.Add(new TokenRecord { Name = name, Sha256 = Tokens.HashOf(token), Issued = Now });
        Json.Save(path, store);
        return token;
    }
}

/// <summary>Serves a root folder on 127.0.0.1 with the token rule; tokens.json and paths outside the root are never served.</summary>
public sealed class Server : IDisposable
{
    readonly HttpListener _listener = new();
    readonly string _root;

    public Server(string root, int port)
    {
        _root = Path.GetFullPath(root);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Loop();
    }

    async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext c;
            try { c = await _listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Handle(c));
        }
    }

    void Handle(HttpListenerContext c)
    {
        using var res = c.Response;
        try
        {
            var rel = Uri.UnescapeDataString(c.Request.Url!.AbsolutePath.TrimStart('/'));
            var tokens = Path.Combine(_root, "tokens.json");
            if (File.Exists(tokens) && !(c.Request.Headers["X-Agon-Token"] is { } t &&
                    Json.Load<TokenStore>(tokens).Tokens.Any(r => !r.Revoked && r.Sha256 == Tokens.HashOf(t))))
            { res.StatusCode = 403; return; }
            string path;
            try { path = PathRules.Under(_root, rel); } catch (InvalidDataException) { res.StatusCode = 404; return; }
            if (PathRules.Key(rel) == "tokens.json" || !File.Exists(path)) { res.StatusCode = 404; return; }
            using var fs = File.OpenRead(path);
            res.ContentLength64 = fs.Length;
            fs.CopyTo(res.OutputStream);
        }
        catch (Exception e) when (e is IOException or HttpListenerException) { }  // the client went away
    }

    public void Dispose() => _listener.Close();
}
