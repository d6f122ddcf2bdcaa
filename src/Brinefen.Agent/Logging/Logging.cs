/*
 * Logging setup for the agent. LogScope keeps a path of scope names for each async flow and pushes
 * it into the Serilog LogContext as LogStack, which the file output template prints before each
 * message. ConfigureBrinefenLogging sets the level, stamps a Version property on every event and
 * writes daily rolling files. FatalErrorHandler logs an unhandled exception, writes it to its own
 * file and flushes the logger.
 */
using Brinefen.Agent.DataModels.Interfaces.Configuration;
using Brinefen.Agent.DataModels.Interfaces.IO;
using Serilog;
using Serilog.Context;
using Serilog.Events;

namespace Brinefen.Agent.Logging
{
    public static class LogScope
    {
        /// <summary>
        /// AsyncLocal gives each async flow its own stack, so a value set inside an awaited call
        /// does not flow back to the caller.
        /// </summary>
        private static readonly AsyncLocal<string?> Stack = new();

        /// <summary>Names the scope in the LogStack property of every event logged until it is disposed.</summary>
        /// <param name="reset">true starts a new stack, false nests the scope under the current one.</param>
        public static IDisposable Push(bool reset, string name)
        {
            var previous = Stack.Value;
            // With "install" current, Push(false, "deps") gives "install/deps" and Push(true,
            // "deps") gives "deps"; with nothing current, both give "deps".
            Stack.Value = reset || previous == null ? name : $"{previous}/{name}";
            // The brackets and trailing space let the template print {LogStack} directly before
            // the message, for example "[install/deps] Installing packages".
            var property = LogContext.PushProperty("LogStack", $"[{Stack.Value}] ");
            // Disposing restores the stack saved at push time, so nested scopes must be disposed
            // innermost first to keep the stack consistent.
            return new Scope(() =>
            {
                property.Dispose();
                Stack.Value = previous;
            });
        }

        private sealed class Scope(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }

    public static class LoggerConfigurationExtensions
    {
        /// <summary>
        /// Enrich.FromLogContext is what carries the LogStack property pushed by LogScope onto each
        /// event.
        /// </summary>
        public static LoggerConfiguration ConfigureBrinefenLogging(this LoggerConfiguration configuration, LogEventLevel level, string version, string logFile) =>
            configuration.MinimumLevel.Is(level)
                .Enrich.WithProperty("Version", version)
                .Enrich.FromLogContext()
                .WriteTo.File(logFile, rollingInterval: RollingInterval.Day,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] v{Version} {LogStack}{Message:lj}{NewLine}{Exception}");
    }
}

namespace Brinefen.Agent.Logging.Handlers
{
    public class FatalErrorHandler(string prefix, IEnvironmentLinux environment, IFileSystemTools fileSystemTools)
    {
        public void HandleFatalException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Fatal(e.ExceptionObject as Exception, "Unhandled exception");
            // The file name is the prefix, then "fatal.", then local time as yyyyMMddHHmmss, then
            // ".log".
            var path = Path.Combine(environment.LogsPath, $"{prefix}fatal.{DateTime.Now:yyyyMMddHHmmss}.log");
            // The write is awaited synchronously so the file is complete before CloseAndFlush
            // runs. For an Exception, ToString includes the stack trace.
            fileSystemTools.WriteAllTextAsync(path, e.ExceptionObject.ToString() ?? string.Empty, true).GetAwaiter().GetResult();
            Log.CloseAndFlush();
        }
    }
}
