namespace Agon.Patch;

/// <summary>
/// Package-relative path rules shared by the publisher tools and the client stager.
///
/// A manifest's paths are written to disk under the install root. A crafted manifest that could name
/// <c>..\..\evil.dll</c> would write outside it, so paths are resolved through <see cref="Under"/>
/// before they are opened.
///
/// Every rule that decides where a file lands lives here, once.
/// </summary>
public static class PathRules
{
    /// <summary>
    /// Package paths use forward slashes and are never absolute.
    /// </summary>
    public static string Normalize(string rel)
    {
        // Backslashes become forward slashes first, so the checks below see only one separator.
        var p = rel.Replace('\\', '/').Trim();
        if (p.Length == 0) throw new InvalidDataException("empty path");
        // Rejecting ':' also rejects drive-relative forms such as C:x and NTFS stream names.
        if (p.StartsWith('/') || p.Contains(':') || p.Contains('\0'))
            throw new InvalidDataException($"illegal path '{rel}'");
        foreach (var seg in p.Split('/'))
        {
            // An empty segment rejects both a//b and a trailing slash.
            if (seg.Length == 0 || seg == "." || seg == "..") throw new InvalidDataException($"illegal path segment in '{rel}'");
            // Windows silently strips trailing dots and spaces, so "a." resolves to "a".
            if (seg.EndsWith(' ') || seg.EndsWith('.')) throw new InvalidDataException($"illegal path segment in '{rel}'");
        }
        // Names beginning with .agon are reserved in any case.
        if (p.StartsWith(".agon/", StringComparison.OrdinalIgnoreCase) || p.Equals(".agon", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"reserved path '{rel}'");
        return p;
    }

    /// <summary>
    /// Resolves <paramref name="rel"/> under <paramref name="root"/> and refuses any path that escapes it.
    /// </summary>
    public static string Under(string root, string rel)
    {
        var full = Path.GetFullPath(Path.Combine(root, Normalize(rel).Replace('/', Path.DirectorySeparatorChar)));
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The root gets a trailing separator; without it, a root of C:\game would accept
        // C:\gamex\file.
        if (!full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"path escapes root: '{rel}'");
        return full;
    }

    /// <summary>The package-level collision key: two paths that differ only in case are one file on Windows.</summary>
    public static string Key(string rel) => Normalize(rel).ToLowerInvariant();
}
