/*
 * Installs the agent's system library per OS family. DependencyManagerResolver picks the
 * IDependencyManager keyed by OsType, and each manager passes one fixed package name to its apt or
 * dnf package manager. That manager skips the package if it is already present and throws
 * InvalidOperationException if installing fails.
 */
using Autofac.Features.Indexed;
using Brinefen.Agent.DataModels.Interfaces.SystemInformation.Contracts;

namespace Agent.Common.Services.DependencyManagers;

public interface IDependencyManager
{
    Task InstallAgentDependenciesAsync(CancellationToken cancellationToken);
}

public interface IDependencyManagerResolver
{
    IDependencyManager Resolve(OsType osType);
}

// The agent is an AppImage, which needs FUSE 2 to mount itself.
public class DebianDependencyManager(AptPackageManager apt) : IDependencyManager
{
    public Task InstallAgentDependenciesAsync(CancellationToken cancellationToken) => apt.EnsureInstalledAsync(["libfuse2"], cancellationToken);
}

public class RhelDependencyManager(DnfPackageManager dnf) : IDependencyManager
{
    public Task InstallAgentDependenciesAsync(CancellationToken cancellationToken) => dnf.EnsureInstalledAsync(["fuse-libs"], cancellationToken);
}

public class DependencyManagerResolver(IIndex<OsType, IDependencyManager> managers) : IDependencyManagerResolver
{
    /// <summary>
    /// Throws NotSupportedException instead of returning null for any OS type without a key, such
    /// as OsType.Unknown.
    /// </summary>
    public IDependencyManager Resolve(OsType osType) =>
        managers.TryGetValue(osType, out var manager) ? manager : throw new NotSupportedException($"No dependency manager for {osType}");
}
