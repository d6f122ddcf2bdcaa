/*
 * Contracts shared across the agent: configuration paths and endpoints, file access, process
 * execution and its result, setup input, hostname and the OsType enum. ProcessResult counts only
 * exit code 0 as success. Its Output wraps the captured text and can append it to a StringBuilder
 * between a prefix and a suffix, as DotNetRuntimeEnsurer does with empty strings.
 */
using System.Text;
using Brinefen.Agent.DataModels.Interfaces.Processes;

namespace Brinefen.Agent.DataModels.Interfaces
{
    public interface IComputerUuidService
    {
        string? Uuid { get; set; }
    }
}

namespace Brinefen.Agent.DataModels.Interfaces.Configuration
{
    public interface IEnvironmentLinux
    {
        string BrinefenMspRootPath { get; }
        string ApplicationsRootPath { get; }
        string HostApplicationPath { get; }
        string LogsPath { get; }
        string SettingsPath { get; }
        string ResourcesPath { get; }
        string DownloadPath { get; }
        string AppsStorage { get; }
        string BinPath { get; }
        string UninstallScriptPath { get; }
    }

    public interface IEndpointConfig
    {
        string ApiUrl { get; }
        string UpdateServerUrl { get; }
    }
}

namespace Brinefen.Agent.DataModels.Interfaces.IO
{
    public interface IFileSystemTools
    {
        /// <returns>The file's text, or null when there is no such file.</returns>
        string? ReadAllText(string path);

        /// <summary>
        /// With createDirectory true, the parent directory is created before writing.
        /// </summary>
        Task WriteAllTextAsync(string path, string text, bool createDirectory);
    }
}

namespace Brinefen.Agent.DataModels.Interfaces.Processes
{
    public interface IProcessService
    {
        ProcessResult ExecuteCommand(string command, string arguments, int timeoutSeconds);

        /// <summary>
        /// The timeout is in seconds, so callers here pass 60 for queries and 900 for installs.
        /// </summary>
        Task<ProcessResult> ExecuteCommandAsync(string command, string arguments, int timeoutSeconds, CancellationToken cancellationToken = default);
    }

    public record ProcessOutput(string Text)
    {
        /// <summary>
        /// Appends prefix, text and suffix in that order, so prefix "&gt; " with text "ok" and
        /// suffix ";" adds "&gt; ok;".
        /// </summary>
        public void ToString(StringBuilder sb, string prefix, string suffix) => sb.Append(prefix).Append(Text).Append(suffix);
    }

    public record ProcessResult(int ExitCode, ProcessOutput Output, string ErrorMessage)
    {
        /// <summary>
        /// Any nonzero code, negative ones included, is a failure.
        /// </summary>
        public bool IsSuccessful() => ExitCode == 0;
    }
}

namespace Brinefen.Agent.DataModels.Interfaces.SystemControl
{
    /// <summary>
    /// Adds no members to IProcessService; the package managers and the runtime check take this
    /// type for their POSIX commands.
    /// </summary>
    public interface IPosixProcessService : IProcessService;
}

namespace Brinefen.Agent.DataModels.Interfaces.Setup
{
    public class SetupData
    {
        public string CustomerName { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
    }
}

namespace Brinefen.Agent.DataModels.Interfaces.SystemInformation
{
    public interface IHostnameService
    {
        Task<string> GetLinuxHostnameAsync();
    }
}

namespace Brinefen.Agent.DataModels.Interfaces.SystemInformation.Contracts
{
    public enum OsType
    {
        /// <summary>
        /// Unknown is the enum's default value, and IsSupported rejects it.
        /// </summary>
        Unknown,
        Ubuntu,
        Debian,
        Rhel,
        CentOs,
        Fedora,
    }
}
