using Agon.Patch;

namespace AgonLauncher;

/// <summary>
/// Carries the process exit code that headless mode returns for this failure.
/// </summary>
public sealed class PatchException : Exception
{
    public PatchException(string message, int exitCode) : base(message) { ExitCode = exitCode; }
    public int ExitCode { get; }
}

public sealed record ProgressInfo(string Phase, long Done, long Total, string Text);

public sealed class CheckResult
{
    public required Channel Channel { get; init; }
    public required Manifest Manifest { get; init; }
    public required byte[] ManifestBytes { get; init; }   // verbatim for the local manifest copy
    public required byte[] ManifestSig { get; init; }
    public ServerStatus? Status { get; init; }
    public string? InstalledVersion { get; init; }
    public required List<FileEntry> Need { get; init; }
    public required List<string> Delete { get; init; }
    public long EstimatedDownload { get; init; }
    public bool LauncherUpdateAvailable { get; init; }
    /// <summary>
    /// Up to date only when nothing needs fetching and nothing needs removing.
    /// </summary>
    public bool UpToDate => Need.Count == 0 && Delete.Count == 0;
    public string Notes { get; init; } = "";
}
