/*
 * Shared install logic for apt and dnf. EnsureInstalledAsync runs the subclass's query command
 * once per package and treats a nonzero exit as "missing". If anything is missing, it runs the
 * subclass's install commands in order, with all missing names joined by spaces. Subclasses supply
 * only the command lines; the checking, logging and error handling live in the base class.
 */
using Brinefen.Agent.DataModels.Interfaces.SystemControl;
using Serilog;

namespace Agent.Common.Services.DependencyManagers;

public interface IPackageManager
{
    /// <summary>Installs those of the packages that are missing; throws when that fails.</summary>
    Task EnsureInstalledAsync(string[] packages, CancellationToken cancellationToken);
}

public abstract class PackageManager(IPosixProcessService processService) : IPackageManager
{
    public async Task EnsureInstalledAsync(string[] packages, CancellationToken cancellationToken)
    {
        var missing = new List<string>();
        foreach (var package in packages)
        {
            var (command, arguments) = QueryCommand(package);
            // Each query may run for up to 60 seconds, and any nonzero exit from dpkg -s or rpm -q
            // marks the package as missing.
            if (!(await processService.ExecuteCommandAsync(command, arguments, 60, cancellationToken)).IsSuccessful())
            {
                missing.Add(package);
            }
        }

        // When everything is present no install command runs, so calling this again after a
        // successful install only repeats the queries.
        if (missing.Count == 0)
        {
            Log.Information("Packages already installed: {Packages}", packages);
            return;
        }

        Log.Information("Installing packages: {Packages}", missing);
        // For missing ["a", "b"], apt runs "apt-get update" and then "apt-get install -y a b",
        // while dnf runs "dnf install -y a b". A failing step throws, and the steps after it do
        // not run.
        foreach (var (command, arguments) in InstallCommands(string.Join(' ', missing)))
        {
            // Install steps may run for up to 900 seconds each, against 60 for queries.
            var result = await processService.ExecuteCommandAsync(command, arguments, 900, cancellationToken);
            if (!result.IsSuccessful())
            {
                // The message carries the command, exit code and error text; DotNetRuntimeEnsurer
                // turns it into a failed Result.
                throw new InvalidOperationException($"{command} {arguments} failed with exit code {result.ExitCode}: {result.ErrorMessage}");
            }
        }
    }

    protected abstract (string Command, string Arguments) QueryCommand(string package);

    protected abstract (string Command, string Arguments)[] InstallCommands(string packages);
}

public class AptPackageManager(IPosixProcessService processService) : PackageManager(processService)
{
    protected override (string, string) QueryCommand(string package) => ("dpkg", $"-s {package}");

    protected override (string, string)[] InstallCommands(string packages) => [("apt-get", "update"), ("apt-get", $"install -y {packages}")];
}

public class DnfPackageManager(IPosixProcessService processService) : PackageManager(processService)
{
    protected override (string, string) QueryCommand(string package) => ("rpm", $"-q {package}");

    protected override (string, string)[] InstallCommands(string packages) => [("dnf", $"install -y {packages}")];
}
