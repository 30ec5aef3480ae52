using Agon.Patch;
namespace AgonLauncher;

internal static class Program
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool AttachConsole(int pid);

    [STAThread]
    private static int Main(string[] args)
    {
        var opts = new Opts(args);
        // -1 attaches to the parent process's console, if there is one.
        if (opts.Has("headless") || opts.Has("print-version")) AttachConsole(-1); // show output when the exe runs as a console app

        // Failures are ignored because the .old file may still be in use by the process that
        // swapped it. A later start removes it.
        SelfUpdate.CleanupOld();
        if (opts.Has("print-version"))
        { Console.WriteLine($"AgonLauncher {Baked.LauncherVersion} (release key {Signing.KeyId(Baked.PublicKeyPem)}, base {Baked.BaseUrl}{(Baked.Mirrors.Length > 0 ? ", mirrors " + string.Join(' ', Baked.Mirrors) : "")})"); return ExitCodes.Ok; }

        var settings = Settings.Load(opts.Get("profile") ?? Settings.DefaultProfile);
        // These options are saved into the profile, so they persist for later runs.
        if (opts.Get("install") is { } inst) { settings.InstallDir = Path.GetFullPath(inst); settings.Save(); }
        if (opts.Get("base") is { } b) { settings.BaseUrl = b; settings.Save(); }
        if (opts.Get("token-file") is { } tf) { settings.Token = File.ReadAllText(tf).Trim(); settings.Save(); }

        // Headless mode blocks the STA main thread on the async run, and no window is created.
        if (opts.Has("headless")) return Headless.Run(opts, settings, args).GetAwaiter().GetResult();

        ApplicationConfiguration.Initialize();
        var form = new MainForm(settings, opts, args);
        Application.Run(form);
        return form.ExitCode;
    }
}
