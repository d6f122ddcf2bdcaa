/*
 * Entry point of the Linux installer. It registers a fatal-exception handler, sets up Serilog file
 * and console logging, and builds a generic host whose Autofac container holds the installer's
 * singleton services. It then resolves IInstallerService and runs its root command against the raw
 * arguments. The host is only built and never started, so it serves purely as the dependency
 * container. Main returns the command's exit code, or 1 if building or invoking throws.
 */
using System.CommandLine;
using Agent.Common;
using Agent.Common.Configuration;
using Agent.Common.Extensions;
using Agent.Common.Services;
using Autofac;
using Autofac.Core;
using AutofacSerilogIntegration;
using Installer.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;
using Brinefen.Agent.Configuration.Posix.Services;
using Brinefen.Agent.DataModels.Contracts.Configuration;
using Brinefen.Agent.DataModels.Interfaces;
using Brinefen.Agent.DataModels.Interfaces.Configuration;
using Brinefen.Agent.DataModels.Interfaces.IO;
using Brinefen.Agent.DataModels.Interfaces.Processes;
using Brinefen.Agent.DataModels.Interfaces.Setup;
using Brinefen.Agent.DataModels.Interfaces.SystemControl;
using Brinefen.Agent.DataModels.Interfaces.SystemInformation;
using Brinefen.Agent.Logging;
using Brinefen.Agent.Logging.Handlers;
using Brinefen.Agent.IO.Tools;
using Brinefen.Agent.Processes.Posix;
using Brinefen.Agent.Configuration.Services;

namespace Installer
{
    internal class Program
    {
        private static async Task<int> Main(string[] args)
        {
            Console.WriteLine("Brinefen Linux RMM Agent Installer");

            try
            {
                var host = CreateHostBuilder(args).Build();
                // Autofac creates singletons on first resolution, so this call builds
                // InstallerService and everything its constructor needs.
                var installerService = host.Services.GetRequiredService<IInstallerService>();

                var rootCommand = installerService.CreateRootCommand();
                // Returns the exit code that the chosen subcommand's handler set on its context.
                return await rootCommand.InvokeAsync(args);
            }
            catch (Exception ex)
            {
                // Only the message is logged, not the stack trace. If CreateHostBuilder throws
                // before it assigns Log.Logger, this goes to whatever logger Log.Logger held
                // before.
                Log.Error("Installation failed: {Message}", ex.Message);
                return 1;
            }
        }

        private static IHostBuilder CreateHostBuilder(string[] args)
        {
            IEnvironmentLinux environment = new EnvironmentLinux();

            var fatal = new FatalErrorHandler("Brinefen.Installer.", environment, FileSystemTools.Default);
            // Catches exceptions that nothing else handles, for example ones thrown outside the
            // try block in Main.
            AppDomain.CurrentDomain.UnhandledException += fatal.HandleFatalException;

            // Any value of this variable, even an empty string, turns on Debug output; only an
            // unset variable keeps Information.
            var level = Environment.GetEnvironmentVariable("BRINEFEN_VERBOSE") != null ? LogEventLevel.Debug : LogEventLevel.Information;

            // Assigned before the host is built, so UseSerilog and the catch block in Main both
            // use this logger.
            Log.Logger = new LoggerConfiguration()
                .ConfigureBrinefenLogging(level, typeof(Program).GetApplicationVersion(), Path.Combine(environment.LogsPath, "Brinefen.Installer." + ".log"))
                .WriteTo.Console(outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] v{Version} {LogStack}{Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            return Host.CreateDefaultBuilder(args)
                .UseServiceProviderFactory(new Autofac.Extensions.DependencyInjection.AutofacServiceProviderFactory())
                .ConfigureContainer<ContainerBuilder>(builder =>
                {
                    builder.RegisterLogger(autowireProperties: false);
                    builder.RegisterInstance(environment).As<IEnvironmentLinux>().SingleInstance();
                    builder.Register(_ =>
                    {
                        // One HttpClient with a five-minute timeout is shared by every component
                        // that resolves HttpClient.
                        return new HttpClient
                        {
                            Timeout = TimeSpan.FromMinutes(5),
                        };
                    }).SingleInstance();
                    builder.RegisterType<OsDetectionService>().As<IOsDetectionService>().SingleInstance();
                    // These are two separate registrations, so IProcessService and
                    // IPosixProcessService resolve to two distinct ProcessService instances.
                    builder.RegisterType<ProcessService>().As<IProcessService>().SingleInstance();
                    builder.RegisterType<ProcessService>().As<IPosixProcessService>().SingleInstance();
                    builder.RegisterType<FileSystemTools>().As<IFileSystemTools>().AsSelf().SingleInstance();
                    builder.RegisterType<HostnameService>().As<IHostnameService>().SingleInstance();
                    builder.RegisterType<ComputerUuidService>().As<IComputerUuidService>().SingleInstance();
                    builder.RegisterType<EndpointConfigService>().As<IEndpointConfig>().SingleInstance()
                           .OnActivating(static (IActivatingEventArgs<EndpointConfigService> p) => p.Instance.Initialize());
                    builder.RegisterType<AgentInstallerService>().As<IAgentInstallerService>().SingleInstance();
                    builder.RegisterType<InstallerService>().As<IInstallerService>().SingleInstance();
                    builder.RegisterType<DotNetRuntimeEnsurer>().As<IDotNetRuntimeEnsurer>().SingleInstance();
                    builder.RegisterPackageManagers();
                    builder.RegisterDependencyManagers();
                }).UseSerilog();
        }
    }
}
