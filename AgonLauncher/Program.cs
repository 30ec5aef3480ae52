/*
 * Reads build-time values from assembly attributes and an embedded resource, stores user settings
 * as JSON in a profile folder with the invite token encrypted for the current user, and parses
 * command-line options. Settings.Load must run before Save or Profile are used, because it is the
 * only place Profile gets set.
 */
using System.Reflection;
using Agon.Patch;

namespace AgonLauncher;

public static class Baked
{
    /// <summary>
    /// Build metadata after '+' is cut off, e.g. "1.4.2+abc" parses as 1.4.2; a missing or
    /// unparseable value gives 0.0.0.
    /// </summary>
    public static Version LauncherVersion
    {
        get
        {
            var info = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
            var plus = info.IndexOf('+');
            return Version.TryParse(plus >= 0 ? info[..plus] : info, out var v) ? v : new Version(0, 0, 0);
        }
    }

    /// <summary>
    /// Returns the first metadata value with this key, or null so the defaults below apply.
    /// </summary>
    static string? Meta(string key) =>
        Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value;

    static string ReadResource(string name)
    {
        // PublicKeyPem runs this during static initialisation, so a missing resource makes the
        // first use of Baked fail.
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
                      ?? throw new InvalidOperationException("missing embedded " + name);
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    public static readonly string  PublicKeyPem = ReadResource("agon-release-public.pem");
    public static readonly string  BaseUrl  = Meta("AgonBaseUrl")  ?? "http://127.0.0.1:8085/";
    public static readonly string  Product  = Meta("AgonProduct")  ?? "agon-prealpha";
    /// <summary>
    /// Semicolon-separated, with entries trimmed and blanks dropped, e.g. "a; b;;" gives two
    /// mirrors, "a" and "b".
    /// </summary>
    public static readonly string[] Mirrors = (Meta("AgonMirrors") ?? "")
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

public sealed class Settings
{
    /// <summary>
    /// The same entropy must be passed to Protect and Unprotect; with any other bytes the stored
    /// token can no longer be read and Token returns null.
    /// </summary>
    static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("AgonLauncher.token.v1");

    [System.Text.Json.Serialization.JsonIgnore] public string Profile { get; private set; } = "";

    public string? BaseUrl { get; set; }          // override of the baked url
    public string? TokenProtected { get; set; }   // DPAPI blob, base64
    public string? InstallDir { get; set; }
    public long LastSerial { get; set; }

    public static Settings Load(string profile)
    {
        Directory.CreateDirectory(profile);
        var path = Path.Combine(profile, "settings.json");
        Settings s;
        try { s = File.Exists(path) ? Json.Load<Settings>(path) : new Settings(); }
        catch { s = new Settings(); }   // corrupt or mid-write settings fall back to defaults
        // Profile is excluded from JSON, so it has to be set after loading.
        s.Profile = profile;
        return s;
    }

    public void Save() => Json.Save(Path.Combine(Profile, "settings.json"), this);

    [System.Text.Json.Serialization.JsonIgnore]
    public string? Token
    {
        get
        {
            // Returns null when no token is stored or it cannot be decrypted, e.g. under another
            // Windows user or with bad base64.
            if (TokenProtected == null) return null;
            try
            {
                var plain = System.Security.Cryptography.ProtectedData.Unprotect(
                    Convert.FromBase64String(TokenProtected), Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return System.Text.Encoding.UTF8.GetString(plain);
            }
            catch { return null; }
        }
        set
        {
            // Blank or whitespace input clears the stored token; otherwise the value is trimmed
            // before it is encrypted.
            TokenProtected = string.IsNullOrWhiteSpace(value) ? null : Convert.ToBase64String(
                System.Security.Cryptography.ProtectedData.Protect(
                    System.Text.Encoding.UTF8.GetBytes(value.Trim()), Entropy,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser));
        }
    }

    public static string AgonRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Agon");
    public static string DefaultProfile => Path.Combine(AgonRoot, "Launcher");
    public static string DefaultInstallDir => Path.Combine(AgonRoot, "Game");
}

internal sealed class Opts
{
    private readonly Dictionary<string, string?> _d = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each "--key" takes the next argument as its value unless that argument also starts with "--"
    /// or there is none. Keys match case-insensitively, later repeats overwrite earlier ones, and
    /// stray arguments are ignored. For example, "--screenshot out.png --auto-update" gives
    /// screenshot=out.png and auto-update=null, and Has is true for both.
    /// </summary>
    public Opts(string[] a)
    {
        for (int i = 0; i < a.Length; i++)
            if (a[i].StartsWith("--")) _d[a[i][2..]] = (i + 1 < a.Length && !a[i + 1].StartsWith("--")) ? a[++i] : null;
    }
    public bool Has(string k) => _d.ContainsKey(k);
    public string? Get(string k) => _d.TryGetValue(k, out var v) ? v : null;
}
