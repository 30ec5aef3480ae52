/*
 * Named integer exit codes for the process, with zero meaning success and other values telling
 * failures and special outcomes apart.
 */
namespace AgonLauncher;

public static class ExitCodes
{
    public const int Ok = 0;
    public const int Generic = 1;
    public const int BadSignature = 2;
    public const int TokenRejected = 3;
    public const int Network = 4;
    public const int VerifyFailed = 5;
    public const int GameRunning = 6;
    public const int DiskFull = 7;
    public const int BadInstallDir = 8;
    /// <summary>
    /// Values skip from 8 to 10, so 9 is unassigned.
    /// </summary>
    public const int SelfUpdated = 10;
    public const int DebugExit = 99;

}
