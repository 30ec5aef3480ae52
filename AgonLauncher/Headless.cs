/*
 * Runs the whole update pipeline from the command line and returns a process exit code. Each
 * message is printed with a timestamp and appended to launcher.log in the profile directory. The
 * order is: recover, fetch the channel, optionally self-update, check, apply, then fully
 * re-verify, run prerequisites, write the client config and optionally play. A PatchException
 * returns its own exit code, and any other exception returns the generic code.
 */
namespace AgonLauncher;

// Headless mode: same core as the GUI.
internal static class Headless
{
    public static async Task<int> Run(Opts o, Settings settings, string[] rawArgs)
    {
        // A failed file write is swallowed, so logging can never abort the run.
        void L(string s) { var line = $"{DateTime.Now:HH:mm:ss} {s}"; Console.WriteLine(line); try { File.AppendAllText(Path.Combine(settings.Profile, "launcher.log"), line + Environment.NewLine); } catch { } }
        L($"AgonLauncher {Baked.LauncherVersion} headless{(o.Has("after-self-update") ? " (restarted after self-update)" : "")}");
        var token = settings.Token;
        if (string.IsNullOrEmpty(token)) L("no invite token: downloading without one (open patch server)");
        var dir = settings.InstallDir ?? Settings.DefaultInstallDir;
        var baseUrl = settings.BaseUrl ?? Baked.BaseUrl;
        // A --mirror value is appended to the baked mirror list. Debug byte options that are
        // missing or unparseable become 0 or null.
        using var u = new Updater(settings, dir, baseUrl, token ?? "", L,
            o.Get("mirror") is string m ? Baked.Mirrors.Append(m) : null)
        {
            DebugExitAfterBytes = long.TryParse(o.Get("debug-exit-after-bytes"), out var x) ? x : 0,
            DebugExitDuringCommit = o.Has("debug-exit-during-commit"),
            DebugFreeSpace = long.TryParse(o.Get("debug-free-space-bytes"), out var df) ? df : null
        };
        try
        {
            u.RecoverIfNeeded();
            var (ch, _) = await u.FetchChannel();
            L($"channel ok: serial {ch.Serial}, latest {ch.Latest}, launcher {ch.Launcher?.Version ?? "-"}");
            // After a successful swap, the new binary runs as a child with its output relayed line
            // by line. Its exit code becomes ours. The flag is filtered out first so Restart adds
            // it exactly once.
            if (!o.Has("no-self-update") && SelfUpdate.IsNeeded(ch))
                if (await SelfUpdate.Run(u, ch, L, null, CancellationToken.None))
                {
                    var child = SelfUpdate.Restart(rawArgs.Where(a => a != "--after-self-update"), redirectOutput: true);
                    string? outLine;
                    while ((outLine = child.StandardOutput.ReadLine()) != null) Console.WriteLine(outLine);
                    child.WaitForExit(); L($"updated launcher finished with exit code {child.ExitCode}"); return child.ExitCode;
                }
            var r = await u.Check(ch, o.Has("verify"));
            L($"installed {r.InstalledVersion ?? "(nothing)"}, latest {r.Manifest.Version}; status {r.Status?.State ?? "?"}; "
              + (r.UpToDate ? "up to date" : $"{r.Need.Count} file(s) to update, {r.Delete.Count} to remove, ~{r.EstimatedDownload:N0} bytes to download"));
            if (!r.UpToDate)
            {
                await u.Apply(r);
                // The second check always does a full verify. Any file that still needs updating
                // fails the run with VerifyFailed.
                var v = await u.Check(ch, verify: true);
                if (!v.UpToDate) { L($"ERROR post-install verify: {v.Need.Count} file(s) still differ"); return ExitCodes.VerifyFailed; }
                L($"post-install full verify OK ({v.Manifest.Files.Count} files, {v.Manifest.TotalSize:N0} bytes)");
            }
            // --no-prereqs passes runMs false. A pending prerequisite only logs a warning and does
            // not change the exit code.
            if (!u.RunPrereqs(r.Manifest, runMs: !o.Has("no-prereqs"))) L("WARNING a prerequisite still needs to run");
            if (u.WriteClientConfig(ch) is { } cfg) L("client config written: " + cfg);
            if (o.Has("play")) u.Play(r.Manifest, ch);
            return ExitCodes.Ok;
        }
        catch (PatchException e) { L("ERROR " + e.Message); return e.ExitCode; }
        catch (Exception e) { L("ERROR " + e); return ExitCodes.Generic; }
    }
}
