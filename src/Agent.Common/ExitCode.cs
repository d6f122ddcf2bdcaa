/*
 * Outcome codes for install and uninstall: Success is 0, and the rest count up from UnsupportedOs
 * at 1 to UninstallError at 6.
 */
namespace Agent.Common.Constants;

public enum ExitCode
{
    Success = 0,
    UnsupportedOs,
    AlreadyInstalled,
    NoPrivileges,
    SetupError,
    InstallError,
    UninstallError,
}
