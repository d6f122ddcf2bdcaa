/*
 * Linux-specific services: a hostname read from the kernel's proc entry, a computer UUID kept as a
 * plain file in the settings directory, and endpoint URLs loaded from endpoint.json. The UUID
 * service goes to the file on every get and set, with no caching.
 */
using Brinefen.Agent.Configuration.Services;
using Brinefen.Agent.DataModels.Contracts.Configuration;
using Brinefen.Agent.DataModels.Interfaces;
using Brinefen.Agent.DataModels.Interfaces.Configuration;
using Brinefen.Agent.DataModels.Interfaces.IO;
using Brinefen.Agent.DataModels.Interfaces.SystemInformation;
using Serilog;

namespace Brinefen.Agent.Configuration.Posix.Services;

public class HostnameService : IHostnameService
{
    public async Task<string> GetLinuxHostnameAsync() => (await File.ReadAllTextAsync("/proc/sys/kernel/hostname")).Trim();
}

public class ComputerUuidService(ILogger logger, IFileSystemTools fileSystemTools) : IComputerUuidService
{
    /// <summary>
    /// Built from a new EnvironmentLinux rather than an injected one, so the path is always
    /// /opt/brinefen/settings/computer-uuid.
    /// </summary>
    private static readonly string UuidPath = Path.Combine(new EnvironmentLinux().SettingsPath, "computer-uuid");

    public string? Uuid
    {
        // Null when the file does not exist; otherwise the trailing newline and other surrounding
        // whitespace are trimmed.
        get => fileSystemTools.ReadAllText(UuidPath)?.Trim();
        set
        {
            // Blocks until the write finishes and creates the settings directory if needed.
            // Setting null writes an empty file, which later reads back as "" rather than null.
            fileSystemTools.WriteAllTextAsync(UuidPath, value ?? string.Empty, true).GetAwaiter().GetResult();
            logger.Information("Computer UUID stored in {Path}", UuidPath);
        }
    }
}

public class EndpointConfigService(ILogger logger, IEnvironmentLinux environment, IFileSystemTools fileSystemTools)
    : ConfigServiceBase<EndpointConfig>(logger, environment, fileSystemTools, "endpoint.json"), IEndpointConfig
{
    /// <summary>
    /// Empty until Initialize has loaded endpoint.json.
    /// </summary>
    public string ApiUrl => Config.ApiUrl;
    public string UpdateServerUrl => Config.UpdateServerUrl;
}
