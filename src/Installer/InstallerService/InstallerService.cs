/*
 * Builds the installer's command line as a root command with install and uninstall subcommands.
 * Each handler hands the work to the injected agent installer service and stores the integer value
 * of its result as the process exit code. The install handler first packs the token and OS-check
 * flag into an InstallationOptions object.
 */
using System.CommandLine;

namespace Installer.Services;

public interface IInstallerService
{
    RootCommand CreateRootCommand();
}

public class InstallerService(IAgentInstallerService agentInstallerService) : IInstallerService
{
    public RootCommand CreateRootCommand()
    {
        var tokenOption = new Option<string>("--token", "Installation token from the Brinefen RMM portal");
        var skipOsCheckOption = new Option<bool>("--skip-os-check", "Install on a distribution that is only compatible with a supported one");
        var install = new Command("install", "Install the Brinefen agent") { tokenOption, skipOsCheckOption };
        install.SetHandler(async context =>
        {
            // If --token is missing, the parsed value is null and becomes an empty string, so
            // InstallationToken is never null.
            var options = new InstallationOptions
            {
                InstallationToken = context.ParseResult.GetValueForOption(tokenOption) ?? string.Empty,
                SkipOsCheck = context.ParseResult.GetValueForOption(skipOsCheckOption),
            };
            // Casting the awaited result to int makes it the exit code that InvokeAsync returns to
            // Main.
            context.ExitCode = (int)await agentInstallerService.InstallAsync(options, context.GetCancellationToken());
        });

        var uninstall = new Command("uninstall", "Uninstall the Brinefen agent");
        uninstall.SetHandler(async context => context.ExitCode = (int)await agentInstallerService.UninstallAsync(context.GetCancellationToken()));

        return new RootCommand("Brinefen Linux RMM Agent Installer") { install, uninstall };
    }
}

public class InstallationOptions
{
    public string InstallationToken { get; init; } = string.Empty;
    public bool SkipOsCheck { get; init; } = false;
}
