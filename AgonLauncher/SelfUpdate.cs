namespace AgonLauncher;
using Agon.Patch;
using System.Diagnostics;

// Launcher self-update: the signed channel carries the launcher binary; we download it, verify
// its hash against the signed channel, and swap it in.
public static class SelfUpdate
{
    // the path the running exe was started from
    public static string ExePath => Environment.ProcessPath ?? throw new InvalidOperationException("no process path");

    // delete a leftover .old from a previous swap
    public static void CleanupOld() { try { var o = ExePath + ".old"; if (File.Exists(o)) File.Delete(o); } catch { } }

    // Is the channel's launcher newer than the one running?
    public static bool IsNeeded(Channel ch)
        => ch.Launcher is { } l && Version.TryParse(l.Version, out var v) && v > Baked.LauncherVersion;

    // Download, verify, swap; the caller then relaunches (true = swapped). Throws on a hash mismatch.
    public static async Task<bool> Run(Updater u, Channel ch, Action<string> log, IProgress<ProgressInfo>? progress, CancellationToken ct)
    {
        if (!IsNeeded(ch)) return false;
        var info = ch.Launcher!;
        var exe = ExePath;
        // Under dotnet.exe the process path is the host rather than the launcher, so nothing is
        // swapped.
        if (Path.GetFileName(exe).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)) return false;
        var tmp = exe + ".new";
        log($"launcher update {Baked.LauncherVersion} -> {info.Version} ({info.Size:N0} bytes)");
        long done = 0;
        // done sums the chunk sizes reported by DownloadFile to give a running total.
        await u.DownloadFile(info.Path, tmp, info.Size, n => progress?.Report(new ProgressInfo("launcher", done += n, info.Size, "updating the launcher")), ct);
        if (Hash.Sha256File(tmp) != info.Sha256)
        {
            // The rejected file is removed before throwing, and exit code 2 reaches the headless
            // caller.
            File.Delete(tmp);
            throw new PatchException("REFUSED launcher update: hash does not match the signed channel", ExitCodes.BadSignature);
        }
        var old = exe + ".old";
        if (File.Exists(old)) File.Delete(old);          // a running exe can be renamed but not overwritten
        File.Move(exe, old);
        // If the new file can't be moved in, the old exe is renamed back so the launcher path
        // still holds an executable.
        try { File.Move(tmp, exe); } catch { File.Move(old, exe); throw; }
        log("launcher " + info.Version + " installed; restarting");
        return true;                                      // the caller restarts
    }

    // Relaunch the (new) binary with the same arguments plus --after-self-update
    public static Process Restart(IEnumerable<string> args, bool redirectOutput = false)
    {
        var psi = new ProcessStartInfo(ExePath) { UseShellExecute = false, RedirectStandardOutput = redirectOutput };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // This flag is always appended, and callers filter it out of their arguments so it appears
        // once.
        psi.ArgumentList.Add("--after-self-update");
        return Process.Start(psi)!;
    }
}
