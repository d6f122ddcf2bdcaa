/*
 * Makes sure a given .NET runtime major version is present. It asks the dotnet CLI for its runtime
 * list, and only when that version is missing does it install the matching runtime package through
 * the package manager keyed by the OS type. It then checks the list again. Every outcome comes
 * back as a Result: an unknown OS type, an InvalidOperationException thrown by the install, or a
 * runtime still missing afterwards all become failures.
 */
using System.Text;
using Agent.Common.Services.DependencyManagers;
using Autofac.Features.Indexed;
using Brinefen.Agent.DataModels.Interfaces.SystemControl;
using Brinefen.Agent.DataModels.Interfaces.SystemInformation.Contracts;
using CSharpFunctionalExtensions;
using Serilog;

namespace Agent.Common;

public interface IDotNetRuntimeEnsurer
{
    Task<Result> EnsureDotNetRuntimeInstalledAsync(OsType osType, int majorVersion, CancellationToken cancellationToken);
}

public class DotNetRuntimeEnsurer(IPosixProcessService processService, IIndex<OsType, IPackageManager> packageManagers) : IDotNetRuntimeEnsurer
{
    public async Task<Result> EnsureDotNetRuntimeInstalledAsync(OsType osType, int majorVersion, CancellationToken cancellationToken)
    {
        if (await IsRuntimeListedAsync(majorVersion, cancellationToken))
        {
            Log.Information(".NET {MajorVersion} runtime is installed", majorVersion);
            return Result.Success();
        }

        // For majorVersion 8 this gives "dotnet-runtime-8.0".
        var package = $"dotnet-runtime-{majorVersion}.0";
        if (!packageManagers.TryGetValue(osType, out var packageManager))
        {
            return Result.Failure($"No package manager for {osType}");
        }

        try
        {
            await packageManager.EnsureInstalledAsync([package], cancellationToken);
        }
        catch (InvalidOperationException ex)
        {
            return Result.Failure(ex.Message);
        }

        // A package install that exits cleanly does not by itself prove the runtime is present, so
        // the same listing check decides the final result.
        return await IsRuntimeListedAsync(majorVersion, cancellationToken)
            ? Result.Success()
            : Result.Failure($".NET {majorVersion} runtime is still missing after installing {package}");
    }

    private async Task<bool> IsRuntimeListedAsync(int majorVersion, CancellationToken cancellationToken)
    {
        // The dotnet listing may run for up to 60 seconds.
        var result = await processService.ExecuteCommandAsync("dotnet", "--list-runtimes", 60, cancellationToken);
        var output = new StringBuilder();
        result.Output.ToString(output, "", "");
        // The text after the major version must be a dot, so for 8 a line like
        // "Microsoft.NETCore.App 8.0.1" matches and "Microsoft.NETCore.App 80.0.1" does not. A
        // nonzero exit code counts as not installed even if the text matched.
        return result.IsSuccessful() && output.ToString().Contains($"Microsoft.NETCore.App {majorVersion}.");
    }
}
