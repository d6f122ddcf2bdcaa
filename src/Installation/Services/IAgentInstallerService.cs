/*
 * Installer contract in which install and uninstall report their outcome as an ExitCode; the
 * cancellation token is optional.
 */
using Agent.Common.Constants;

namespace Installer.Services;

public interface IAgentInstallerService
{
    Task<ExitCode> InstallAsync(InstallationOptions options, CancellationToken cancellationToken = default);

    Task<ExitCode> UninstallAsync(CancellationToken cancellationToken = default);
}
