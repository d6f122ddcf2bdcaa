/*
 * Fixed directory layout of the agent's install, all under /opt/brinefen: apps, logs, settings,
 * resources, downloads, storage and bin, with the AppImage in apps and uninstall.sh in bin. Each
 * path is recomputed on every read, and nothing here touches the disk.
 */
using Brinefen.Agent.DataModels.Interfaces.Configuration;

namespace Brinefen.Agent.Configuration.Posix.Services;

public class EnvironmentLinux : IEnvironmentLinux
{
    public string BrinefenMspRootPath => "/opt/brinefen";
    public string ApplicationsRootPath => Path.Combine(BrinefenMspRootPath, "apps");
    public string HostApplicationPath => Path.Combine(ApplicationsRootPath, "BrinefenAgent.AppImage");
    public string LogsPath => Path.Combine(BrinefenMspRootPath, "logs");
    public string SettingsPath => Path.Combine(BrinefenMspRootPath, "settings");
    public string ResourcesPath => Path.Combine(BrinefenMspRootPath, "resources");
    public string DownloadPath => Path.Combine(BrinefenMspRootPath, "downloads");
    public string AppsStorage => Path.Combine(BrinefenMspRootPath, "storage");
    public string BinPath => Path.Combine(BrinefenMspRootPath, "bin");
    public string UninstallScriptPath => Path.Combine(BinPath, "uninstall.sh");
}
