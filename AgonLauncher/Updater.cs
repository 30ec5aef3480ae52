/*
 * Keeps an install folder in line with a signed manifest. FetchChannel verifies the channel's
 * signature, product and serial, then records its BaseUrl so document paths resolve under it.
 * Check fetches the manifest, verifies it against the channel hash and its signature, and compares
 * local files by size and SHA-256 to list what to fetch and what to delete. Apply takes that
 * CheckResult, builds each needed file in .agon/staging from stored blobs and matching chunks of
 * the local file, then writes a journal and commits. RecoverIfNeeded replays a leftover journal,
 * so a commit cut short is finished before the next check.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Agon.Patch;

namespace AgonLauncher;

/// <summary>
/// Carries the process exit code that headless mode returns for this failure.
/// </summary>
public sealed class PatchException : Exception
{
    public PatchException(string message, int exitCode) : base(message) { ExitCode = exitCode; }
    /// <summary>
    /// Headless mode catches this type and returns this value as the process exit code.
    /// </summary>
    public int ExitCode { get; }
}

/// <summary>
/// Phase is one of "check", "scan", "verify", "download", "build" or "launcher"; Total is 0 when
/// the size is not known yet.
/// </summary>
public sealed record ProgressInfo(string Phase, long Done, long Total, string Text);

public sealed class CheckResult
{
    public required Channel Channel { get; init; }
    public required Manifest Manifest { get; init; }
    public required byte[] ManifestBytes { get; init; }   // verbatim for the local manifest copy
    /// <summary>
    /// Kept beside ManifestBytes so the commit writes manifest.json.sig next to the exact bytes it
    /// signs.
    /// </summary>
    public required byte[] ManifestSig { get; init; }
    public ServerStatus? Status { get; init; }
    public string? InstalledVersion { get; init; }
    /// <summary>
    /// Entries whose file is missing, has the wrong size, or hashes differently from the manifest.
    /// </summary>
    public required List<FileEntry> Need { get; init; }
    /// <summary>
    /// Paths from the installed manifest that the new manifest lacks and that still exist on disk.
    /// </summary>
    public required List<string> Delete { get; init; }
    /// <summary>
    /// Stored bytes still to fetch: files already staged and chunks found in the local file are not
    /// counted.
    /// </summary>
    public long EstimatedDownload { get; init; }
    public bool LauncherUpdateAvailable { get; init; }
    /// <summary>
    /// Up to date only when nothing needs fetching and nothing needs removing.
    /// </summary>
    public bool UpToDate => Need.Count == 0 && Delete.Count == 0;
    /// <summary>
    /// The notes decoded as UTF-8, or empty when the manifest names none.
    /// </summary>
    public string Notes { get; init; } = "";
}

/// <summary>
/// The launcher's core, shared by the window and headless mode: fetches and checks the signed documents,
/// finds what differs in the install folder, stages and commits it, runs prerequisites and starts the game.
/// Its state lives in <c>.agon/</c> under the install folder.
/// </summary>
public sealed class Updater : IDisposable
{
    readonly Settings _settings;
    readonly string _dir;
    /// <summary>
    /// Chooses between the "not accepted" and "needs a token" messages on 401 or 403.
    /// </summary>
    readonly bool _hasToken;
    readonly Action<string> _log;
    readonly string[] _roots;       // the base URL, then each mirror
    /// <summary>
    /// One client for every request, so the token header set in the constructor goes with each one.
    /// </summary>
    readonly HttpClient _http = new();
    string? _docBase;               // Channel.BaseUrl of the channel in use
    // Chunks of local files by path, size and write time, so Apply does not split again what Check split.
    readonly Dictionary<(string, long, DateTime), Dictionary<string, Chunk>> _localChunks = new();

    public Updater(Settings settings, string installDir, string baseUrl, string token, Action<string> log, IEnumerable<string>? mirrors = null)
    {
        _settings = settings; _dir = installDir; _log = log; BaseUrl = baseUrl;
        // With mirrors null the only root is baseUrl; otherwise baseUrl stays first and the
        // mirrors follow in their given order.
        _roots = mirrors == null ? [baseUrl] : [baseUrl, .. mirrors];
        _hasToken = !string.IsNullOrEmpty(token);
        // With an empty token no header is sent at all.
        if (_hasToken) _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Agon-Token", token);
    }

    public string BaseUrl { get; }
    /// <summary>0 = off; else the run stops once this many bytes were downloaded.</summary>
    public long DebugExitAfterBytes { get; set; }
    /// <summary>Stops the run after the first file of the commit moved into place.</summary>
    public bool DebugExitDuringCommit { get; set; }
    /// <summary>Stands in for the drive's free space when set.</summary>
    public long? DebugFreeSpace { get; set; }

    /// <summary>
    /// All launcher state sits here; a commit removes staging and the journal but keeps the
    /// manifest and prereqs.json.
    /// </summary>
    string State => Path.Combine(_dir, ".agon");
    string Staging => Path.Combine(State, "staging");
    string InstalledManifest => Path.Combine(State, "manifest.json");
    /// <summary>
    /// While this file exists a commit is unfinished, and RecoverIfNeeded replays it.
    /// </summary>
    string JournalPath => Path.Combine(State, "commit.json");
    /// <summary>
    /// Holds the SHA-256 of each prerequisite that exited with code 0.
    /// </summary>
    string PrereqsPath => Path.Combine(State, "prereqs.json");
    /// <summary>A whole file in staging, named by its SHA-256.</summary>
    string Staged(string sha) => Path.Combine(Staging, sha);

    sealed record Move(string Sha256, string Path);
    /// <summary>
    /// Holds the manifest bytes and signature as well, so replaying a commit needs no network.
    /// </summary>
    sealed record Journal(List<Move> Moves, List<string> Delete, byte[] Manifest, byte[] Sig);

    public void Dispose() => _http.Dispose();

    // ------------------------------------------------------------------ requests

    /// <summary>A path beside channel.json, under one root.</summary>
    static Uri At(string root, string rel) => new(new Uri(root), rel);
    /// <summary>A path inside the documents: relative to Channel.BaseUrl when the channel sets one.</summary>
    Uri Doc(string root, string rel) => At(string.IsNullOrEmpty(_docBase) ? root : At(root, _docBase).ToString(), rel);

    /// <summary>
    /// Asks each root in turn until one answers. 401 and 403 stop at once: another mirror would refuse
    /// the same token.
    /// </summary>
    async Task<T> Send<T>(Func<string, Uri> where, Func<HttpResponseMessage, Task<T>> read, CancellationToken ct)
    {
        // Keeps only the last root's failure, which the final exception reports.
        var why = "";
        foreach (var root in _roots)
        {
            try
            {
                var uri = where(root);
                // Headers-only completion leaves the body to the read callback, which must finish
                // with it before the response is disposed.
                using var res = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
                // PatchException is not in the catch filter below, so this leaves the loop at once
                // instead of trying the next root.
                if (res.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    throw new PatchException((_hasToken ? "The patch server did not accept your invite token" : "The patch server needs an invite token")
                                             + $" (HTTP {(int)res.StatusCode}).", ExitCodes.TokenRejected);
                // A stream error while reading the body is caught and the next root is tried, but
                // a PatchException thrown by read, such as a size mismatch, is not.
                if (res.IsSuccessStatusCode) return await read(res);
                // Any other status records the reason and falls through to the next root.
                why = $"HTTP {(int)res.StatusCode} for {uri}";
            }
            catch (Exception e) when (e is HttpRequestException or HttpIOException or UriFormatException
                                      || e is TaskCanceledException && !ct.IsCancellationRequested)
            { why = $"{e.Message} ({root})"; }
            // A timeout counts as a failure here, while a cancellation the caller requested
            // propagates out of the loop.
            _log("request failed: " + why);
        }
        // Reached only when every root failed; exit code Network.
        throw new PatchException("The patch server can't be reached: " + why, ExitCodes.Network);
    }

    /// <summary>
    /// Buffers the whole body, for small documents.
    /// </summary>
    Task<byte[]> Get(Func<string, Uri> where, CancellationToken ct) => Send(where, r => r.Content.ReadAsByteArrayAsync(ct), ct);

    /// <summary>Downloads a document-relative path into <paramref name="dest"/>; <paramref name="onBytes"/> gets each read's count.</summary>
    public Task DownloadFile(string path, string dest, long size, Action<long> onBytes, CancellationToken ct) =>
        Send(r => Doc(r, path), async res =>
        {
            // Creates the destination folder, so callers can pass a path in a folder that does not
            // exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dest))!);
            long got = 0;
            await using (var src = await res.Content.ReadAsStreamAsync(ct))
            await using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write))
            {
                var buf = new byte[1 << 16];
                int n;
                while ((n = await src.ReadAsync(buf, ct)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, n), ct);
                    got += n;
                    // Reports each read's count, not a total; callers sum them.
                    onBytes(n);
                }
            }
            // A short or long body fails as VerifyFailed even if every read succeeded.
            if (got != size) throw new PatchException($"{path}: {got:N0} bytes downloaded, {size:N0} expected.", ExitCodes.VerifyFailed);
            return got;
        }, ct);

    /// <summary>
    /// Every refusal carries BadSignature, so headless mode exits with that code.
    /// </summary>
    static PatchException Refused(string what, string why) => new($"REFUSED {what}: {why}", ExitCodes.BadSignature);

    // ------------------------------------------------------------------ channel and check

    public async Task<(Channel Channel, byte[] Bytes)> FetchChannel(CancellationToken ct = default)
    {
        _log("fetching the channel from " + BaseUrl);
        var bytes = await Get(r => At(r, "channel.json"), ct);
        // Each Get picks its root on its own, so the channel and its signature may come from
        // different roots; the signature check ties them together.
        var sig = await Get(r => At(r, "channel.json.sig"), ct);
        // The signature is checked before the bytes are parsed.
        if (!Signing.Verify(bytes, sig, Baked.PublicKeyPem, out var why)) throw Refused("the channel", why);
        var ch = Json.Parse<Channel>(bytes);
        if (ch.Product != Baked.Product) throw Refused("the channel", $"it is for '{ch.Product}', not '{Baked.Product}'");
        // Blocks rollback: with LastSerial 12 a channel with serial 11 is refused, while 12 or 13
        // is accepted.
        if (ch.Serial < _settings.LastSerial)
            throw Refused("the channel", $"its serial {ch.Serial} is older than serial {_settings.LastSerial}, seen before");
        // The serial is saved only after every check passed.
        _settings.LastSerial = ch.Serial;
        _settings.Save();
        // From here Doc resolves manifest, notes and blob paths under the channel's BaseUrl.
        _docBase = ch.BaseUrl;
        return (ch, bytes);
    }

    /// <summary>
    /// Null when nothing is installed, so every file is then compared by hashing and nothing is
    /// deleted.
    /// </summary>
    Manifest? LoadInstalled() => File.Exists(InstalledManifest) ? Json.Load<Manifest>(InstalledManifest) : null;

    /// <summary>The chunks of the file now at the entry's path, by SHA-256.</summary>
    Dictionary<string, Chunk> LocalChunks(FileEntry f)
    {
        var fi = new FileInfo(PathRules.Under(_dir, f.Path));
        if (!fi.Exists) return new();
        // Length and write time in the key make a changed file split again instead of reusing old
        // chunks.
        var key = (fi.FullName, fi.Length, fi.LastWriteTimeUtc);
        if (!_localChunks.TryGetValue(key, out var chunks))
            _localChunks[key] = chunks = Chunker.SplitFile(fi.FullName).Chunks.DistinctBy(c => c.Sha256).ToDictionary(c => c.Sha256);
        return chunks;
    }

    public Task<CheckResult> Check(Channel ch, bool verify, IProgress<ProgressInfo>? progress = null, CancellationToken ct = default) => Task.Run(async () =>
    {
        // The folder is checked first, so nothing is downloaded for a folder that can't hold the
        // game.
        if (InstallDirProblem(_dir) is { } problem) throw new PatchException(problem, ExitCodes.BadInstallDir);
        // Set from the channel passed in, so Check resolves paths for that channel even without a
        // prior FetchChannel.
        _docBase = ch.BaseUrl;
        progress?.Report(new("check", 0, 0, ""));
        var mBytes = await Get(r => Doc(r, ch.ManifestPath), ct);
        // The manifest hash must match the signed channel before its own signature is checked.
        if (Hash.Sha256(mBytes) != ch.ManifestSha256) throw Refused("the manifest", "its SHA-256 does not match the channel");
        var mSig = await Get(r => Doc(r, ch.ManifestPath + ".sig"), ct);
        if (!Signing.Verify(mBytes, mSig, Baked.PublicKeyPem, out var why)) throw Refused("the manifest", why);
        var m = Json.Parse<Manifest>(mBytes);
        var notes = "";
        if (m.Notes is { } n)
        {
            var nBytes = await Get(r => Doc(r, n.Path), ct);
            // Notes are covered by the manifest hash, so they need no signature of their own.
            if (Hash.Sha256(nBytes) != n.Sha256) throw Refused("the patch notes", "their SHA-256 does not match the manifest");
            notes = Encoding.UTF8.GetString(nBytes);
        }
        ServerStatus? status = null;
        // Server status is optional: any failure except cancellation is only logged.
        try { status = Json.Parse<ServerStatus>(await Get(r => At(r, "status.json"), ct)); }
        catch (Exception e) when (e is not OperationCanceledException) { _log("no server status: " + e.Message); }

        var installed = LoadInstalled();
        // Maps each path key from the installed manifest to the hash it had at install time.
        var known = installed?.Files.ToDictionary(f => PathRules.Key(f.Path), f => f.Sha256) ?? new();
        progress?.Report(new("scan", 0, m.Files.Count, ""));
        var need = new List<FileEntry>();
        var toHash = new List<(FileEntry F, string Path)>();
        foreach (var f in m.Files)
        {
            var path = PathRules.Under(_dir, f.Path);
            var fi = new FileInfo(path);
            // A missing file or a size mismatch is queued without hashing; a file of the right
            // size is hashed only under verify or when its recorded hash differs from the
            // manifest's.
            if (!fi.Exists || fi.Length != f.Size) need.Add(f);
            else if (verify || known.GetValueOrDefault(PathRules.Key(f.Path)) != f.Sha256) toHash.Add((f, path));
        }
        // Progress counts bytes over the files that will be hashed, not all files.
        long done = 0, total = toHash.Sum(t => t.F.Size);
        foreach (var (f, path) in toHash)
        {
            ct.ThrowIfCancellationRequested();
            if (Hash.Sha256File(path, x => progress?.Report(new("verify", done += x, total, ""))) != f.Sha256) need.Add(f);
        }
        var keys = m.Files.Select(f => PathRules.Key(f.Path)).ToHashSet();
        var delete = installed?.Files.Select(f => f.Path)
            .Where(p => !keys.Contains(PathRules.Key(p)) && File.Exists(PathRules.Under(_dir, p))).ToList() ?? new();
        // Staged files and chunks that the local file already holds are not fetched again.
        var estimate = need.Where(f => !File.Exists(Staged(f.Sha256))).Sum(f =>
        {
            // A whole-file blob costs its stored size; chunked files cost only the chunks the
            // local file lacks.
            if (f.Blob != null) return f.Blob.Size;
            var local = LocalChunks(f);
            return f.Chunks.Where(c => !local.ContainsKey(c.Sha256)).Sum(c => c.Blob.Size);
        });
        _log($"manifest {m.Version} checked{(verify ? " (full verify)" : "")}: {need.Count} to fetch, {delete.Count} to remove");
        return new CheckResult
        {
            Channel = ch, Manifest = m, ManifestBytes = mBytes, ManifestSig = mSig, Status = status,
            InstalledVersion = installed?.Version, Need = need, Delete = delete, EstimatedDownload = estimate,
            LauncherUpdateAvailable = SelfUpdate.IsNeeded(ch), Notes = notes,
        };
    }, ct);

    // ------------------------------------------------------------------ apply and commit

    public Task Apply(CheckResult r, IProgress<ProgressInfo>? progress = null, CancellationToken ct = default) => Task.Run(async () =>
    {
        // Refuses to replace files while the game's exe from this folder is running.
        if (GameRunning(r.Manifest)) throw new PatchException("The game is running from the install folder. Close it and try again.", ExitCodes.GameRunning);
        // Counts decoded sizes of files not yet staged, since those are the bytes written to disk.
        var toWrite = r.Need.Where(f => !File.Exists(Staged(f.Sha256))).Sum(f => f.Size);
        // DebugFreeSpace, when set, replaces the drive's real free space in this check.
        var free = DebugFreeSpace ?? new DriveInfo(Path.GetFullPath(_dir)).AvailableFreeSpace;
        if (toWrite > free) throw new PatchException($"Not enough free space: {toWrite:N0} bytes to write, {free:N0} bytes free.", ExitCodes.DiskFull);
        Directory.CreateDirectory(Staging);
        long got = 0;
        // Sums every download's byte counts, so DebugExitAfterBytes can stop the run in the middle
        // of any file.
        void Got(long n)
        {
            got += n;
            progress?.Report(new("download", got, r.EstimatedDownload, $"{got / 1048576.0:0.0} / {r.EstimatedDownload / 1048576.0:0.0} MB"));
            if (DebugExitAfterBytes > 0 && got >= DebugExitAfterBytes)
                throw new PatchException($"debug exit after {got:N0} downloaded bytes", ExitCodes.DebugExit);
        }
        // Stored bytes go to staging/dl under their blob name, then are decoded onto the end of the file being built.
        async Task Fetch(BlobRef b, string sha, Stream output, IncrementalHash hash)
        {
            var dl = Path.Combine(Staging, "dl", BlobCodec.FileName(sha, b.Enc));
            await DownloadFile(b.Path, dl, b.Size, Got, ct);
            // long.MaxValue copies until the decoded stream ends, hashing every byte appended.
            using (var s = BlobCodec.OpenDecoded(dl, b.Enc)) Copy(s, output, hash, long.MaxValue);
            // The stored form is removed once decoded; only the built file stays in staging.
            File.Delete(dl);
        }
        foreach (var f in r.Need)
        {
            var staged = Staged(f.Sha256);
            // A staged file is named by its SHA-256 and was hashed before it got that name, so an
            // earlier run's work is reused.
            if (File.Exists(staged)) { _log("already staged: " + f.Path); continue; }
            // Building under .part means a run stopped mid-file never leaves a file that looks
            // staged.
            var part = staged + ".part";
            string sha;
            using (var output = new FileStream(part, FileMode.Create, FileAccess.Write))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                if (f.Chunks is { } chunks)
                {
                    // old is opened only when some chunk is local, so old! is set whenever
                    // TryGetValue finds a chunk.
                    var local = LocalChunks(f);
                    using var old = local.Count > 0 ? File.OpenRead(PathRules.Under(_dir, f.Path)) : null;
                    foreach (var c in chunks)
                        if (local.TryGetValue(c.Sha256, out var have)) { old!.Position = have.Offset; Copy(old, output, hash, have.Length); }
                        else await Fetch(c.Blob, c.Sha256, output, hash);
                    _log($"built {f.Path}: {chunks.Count(c => local.ContainsKey(c.Sha256))} of {chunks.Count} chunks from the local file");
                }
                else await Fetch(f.Blob, f.Sha256, output, hash);
                // The hash covers the bytes exactly as assembled, local and downloaded chunks
                // alike.
                sha = Hash.Hex(hash.GetHashAndReset());
            }
            // A mismatch removes the part file, so the next run builds it again from scratch.
            if (sha != f.Sha256)
            {
                File.Delete(part);
                throw new PatchException($"{f.Path} does not match its SHA-256 after download.", ExitCodes.VerifyFailed);
            }
            File.Move(part, staged, overwrite: true);
            _log("staged " + f.Path);
        }
        progress?.Report(new("build", 0, r.Need.Count, ""));
        // The journal lists all of Need, including files staged by earlier runs.
        var journal = new Journal(r.Need.Select(f => new Move(f.Sha256, f.Path)).ToList(), r.Delete, r.ManifestBytes, r.ManifestSig);
        // Saved before any move, so from here an interruption is finished by RecoverIfNeeded
        // rather than redone.
        Json.Save(JournalPath, journal);
        Commit(journal);
        _log($"installed {r.Manifest.Version}");
    }, ct);

    static void Copy(Stream from, Stream to, IncrementalHash hash, long count)
    {
        // A 1 MiB buffer; count caps each read, so copying a chunk of 300,000 bytes takes one read
        // of 300,000.
        var buf = new byte[1 << 20];
        int n;
        // Stops at count bytes or at the end of the stream, whichever comes first.
        while (count > 0 && (n = from.Read(buf, 0, (int)Math.Min(buf.Length, count))) > 0)
        {
            to.Write(buf, 0, n);
            hash.AppendData(buf, 0, n);
            count -= n;
        }
    }

    /// <summary>Moves staged files into place, deletes, then writes the installed manifest; run again it finishes what is left.</summary>
    void Commit(Journal j)
    {
        for (var i = 0; i < j.Moves.Count; i++)
        {
            var staged = Staged(j.Moves[i].Sha256);
            if (!File.Exists(staged)) continue;   // moved before the run stopped
            var dest = PathRules.Under(_dir, j.Moves[i].Path);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // A file that another path still needs is copied; its last use moves it.
            if (j.Moves.Skip(i + 1).Any(m => m.Sha256 == j.Moves[i].Sha256)) File.Copy(staged, dest, overwrite: true);
            else File.Move(staged, dest, overwrite: true);
            // Throws after the first move, leaving a journal for RecoverIfNeeded to finish.
            if (DebugExitDuringCommit) throw new PatchException("debug exit during the commit", ExitCodes.DebugExit);
        }
        // Deletes only files that still exist, so a replay does not fail on paths already removed.
        foreach (var rel in j.Delete)
            if (PathRules.Under(_dir, rel) is var p && File.Exists(p)) File.Delete(p);
        // The signature is written before the manifest.
        Files.WriteAtomic(InstalledManifest + ".sig", j.Sig);
        Files.WriteAtomic(InstalledManifest, j.Manifest);
        Directory.Delete(Staging, recursive: true);
        // The journal goes last, so a stop at any earlier step replays the commit, skipping moves
        // already done.
        File.Delete(JournalPath);
        _log($"committed {j.Moves.Count} file(s), removed {j.Delete.Count}");
    }

    public bool RecoverIfNeeded()
    {
        // No journal means no commit was left unfinished.
        if (!File.Exists(JournalPath)) return false;
        _log("finishing an interrupted commit");
        Commit(Json.Load<Journal>(JournalPath));
        return true;
    }

    bool GameRunning(Manifest m)
    {
        // A manifest with no launch exe skips the check.
        if (m.Launch.Exe.Length == 0) return false;
        var exe = PathRules.Under(_dir, m.Launch.Exe);
        // Processes are found by file name, then matched by full path, so a same-named exe
        // elsewhere does not count.
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
            using (p)
                try { if (string.Equals(p.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase)) return true; }
                catch { }   // another user's process: not ours to read
        return false;
    }

    // ------------------------------------------------------------------ after the install

    /// <summary>True when no prerequisite is pending. Without <paramref name="runMs"/> it starts none.</summary>
    public bool RunPrereqs(Manifest m, bool runMs)
    {
        // done persists across runs, so a prerequisite that succeeded once is not started again.
        var done = File.Exists(PrereqsPath) ? Json.Load<List<string>>(PrereqsPath) : new();
        // With runMs false none is started, but the pending result below is still computed.
        foreach (var p in m.Launch.Prereqs.Where(p => runMs && !done.Contains(p.Sha256)))
        {
            var exe = PathRules.Under(_dir, p.Path);
            // A prerequisite is started only if its file exists and matches its SHA-256.
            if (!File.Exists(exe) || Hash.Sha256File(exe) != p.Sha256) { _log($"prerequisite {p.Path} does not match its SHA-256; not started"); continue; }
            _log($"running prerequisite {p.Path} {p.Args}");
            using var proc = Process.Start(new ProcessStartInfo(exe, p.Args)
                { UseShellExecute = p.Elevate, Verb = p.Elevate ? "runas" : "", WorkingDirectory = _dir })!;
            proc.WaitForExit();
            _log($"prerequisite {p.Path} exited with {proc.ExitCode}");
            // A non-zero exit is not recorded, so the prerequisite is tried again on the next run.
            if (proc.ExitCode != 0) continue;
            done.Add(p.Sha256);
            Json.Save(PrereqsPath, done);
        }
        // True when every prerequisite's hash is recorded; a manifest with none returns true.
        return m.Launch.Prereqs.All(p => done.Contains(p.Sha256));
    }

    /// <summary>
    /// Replaces {host} and {port} from the channel's server; with no server the text is left as it
    /// is.
    /// </summary>
    static string Fill(string s, ServerInfo? sv) => sv == null ? s : s.Replace("{host}", sv.Host).Replace("{port}", sv.Port.ToString());

    /// <summary>The full path written, or null when the channel names no client config.</summary>
    public string? WriteClientConfig(Channel ch)
    {
        // Both a config path and a template are needed; either missing returns null.
        if (ch.Server is not { ConfigPath: { } rel, ConfigTemplate: { } template }) return null;
        var path = PathRules.Under(_dir, rel);
        Files.WriteAtomic(path, Fill(template, ch.Server));
        return path;
    }

    public void Play(Manifest m, Channel ch)
    {
        var psi = new ProcessStartInfo(PathRules.Under(_dir, m.Launch.Exe)) { WorkingDirectory = _dir, UseShellExecute = false };
        foreach (var a in m.Launch.Args) psi.ArgumentList.Add(Fill(a, ch.Server));
        _log($"starting {m.Launch.Exe} {string.Join(' ', psi.ArgumentList)}");
        // The game is started and its handle released without waiting for it.
        Process.Start(psi)?.Dispose();
    }

    /// <summary>Null, or one sentence saying why the folder can't hold the game.</summary>
    public static string? InstallDirProblem(string dir)
    {
        // A relative path is refused rather than resolved against the working folder.
        if (!Path.IsPathFullyQualified(dir)) return $"'{dir}' is not a full path.";
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
        // A drive root such as C:\ is refused, since a trimmed root equals its own full path.
        if (full == Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full)!))
            return $"'{dir}' is the root of a drive; choose a folder on it.";
        if (File.Exists(full)) return $"'{dir}' is a file, not a folder.";
        try
        {
            Directory.CreateDirectory(full);
            // Writing and deleting an empty probe file proves the folder is writable; its name
            // includes the process id.
            var probe = Path.Combine(full, $".agon-probe-{Environment.ProcessId}");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return null;
        }
        catch (Exception e) { return $"The folder '{dir}' can't be created or written: {e.Message}"; }
    }
}
