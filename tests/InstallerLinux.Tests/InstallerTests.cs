using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Agent.Common.Constants;
using Installer.Services;
using Xunit;

namespace InstallerLinux.Tests;

// Runs the built installer as root, as the README does. These tests change the machine, so they stay in one class
// (xunit runs them one at a time) and uninstall what they left.
public class InstallerTests : IDisposable
{
    private const string Root = "/opt/brinefen";
    private const string AppImage = Root + "/apps/BrinefenAgent.AppImage";
    private static readonly string InstallerDll = typeof(InstallationOptions).Assembly.Location;
    private static readonly string Stubs = FindStubs(AppContext.BaseDirectory);
    private static readonly string Arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64";

    [Fact]
    public void Install_refuses_an_empty_token_and_a_non_root_user()
    {
        var (exit, output) = Installer("install", "--token", "");
        Assert.NotEqual(ExitCode.Success, exit);
        Assert.Contains("Installation token is required but was not provided.", output);

        // A copy that the nobody user can read, wherever this clone is.
        var copy = Directory.CreateTempSubdirectory().FullName;
        Run("cp", "-r", Path.GetDirectoryName(InstallerDll)!, copy);
        Run("chmod", "-R", "a+rX", copy);
        var nobody = Run("setpriv", "--reuid=65534", "--regid=65534", "--clear-groups",
            "dotnet", Path.Combine(copy, "net10.0", "InstallerLinux.dll"), "install", "--token", "some-token");
        Directory.Delete(copy, true);
        Assert.Equal((int)ExitCode.NoPrivileges, nobody.Exit);
        Assert.False(File.Exists(AppImage));
    }

    [Fact]
    public void Install_checks_the_os_release()
    {
        var (exit, output) = WithOsRelease("ID=ubuntu", "--token", "");
        Assert.Contains("(Ubuntu)", output);
        Assert.Contains("Installation token is required", output);

        const string mint = "ID=linuxmint\nID_LIKE=\"ubuntu debian\"";
        (exit, output) = WithOsRelease(mint, "--token", "some-token");
        Assert.Equal(ExitCode.UnsupportedOs, exit);
        Assert.Contains("Use --skip-os-check", output);

        (exit, output) = WithOsRelease(mint, "--token", "", "--skip-os-check");
        Assert.Contains("*** UNSUPPORTED OS OVERRIDE ACTIVE ***", output);
        Assert.Contains("compatibility mode for the Ubuntu family", output);
        Assert.Contains("Installation token is required", output);

        (exit, output) = WithOsRelease("ID=arch", "--token", "some-token", "--skip-os-check");
        Assert.Equal(ExitCode.UnsupportedOs, exit);
        Assert.Contains("Unsupported operating system", output);
        Assert.False(File.Exists(AppImage));
    }

    [Fact]
    public void Install_then_uninstall()
    {
        using var server = new StubServer(Path.Combine(Stubs, "feed"));
        Assert.Equal(ExitCode.Success, server.Install("good-token").Exit);
        Assert.Contains($"BrinefenAgent 1.10.0 {Arch} stand-in", Run(AppImage).Output);
        Assert.True(File.Exists($"/var/tmp/velopack/BrinefenAgent/packages/BrinefenAgent-1.10.0-{Arch}-full.nupkg"));
        var device = Assert.Single(server.Registrations());
        Assert.Equal(File.ReadAllText("/proc/sys/kernel/hostname").Trim(), device["customerName"]);
        Assert.Equal(device["uuid"], JsonDocument.Parse(File.ReadAllText(Root + "/settings/device.json")).RootElement.GetProperty("DeviceUuid").GetString());
        Assert.Equal(device["computerUuid"], File.ReadAllText(Root + "/settings/computer-uuid"));

        Assert.Equal(4, Directory.GetFiles(Root + "/bin").Length);
        foreach (var script in Directory.GetFiles(Root + "/bin"))
        {
            Assert.DoesNotContain("{{", File.ReadAllText(script));
            Assert.Equal(0, Run("test", "-x", script).Exit);
        }

        Assert.Equal(0, Run("systemd-analyze", "verify", "/etc/systemd/system/brinefen.service").Exit);
        Assert.Contains($"Exec={Root}/bin/brinefen-agent-app.sh", File.ReadAllText("/etc/xdg/autostart/brinefen-app.desktop"));
        Assert.Contains("called with: some-args", Run("brinefen", "some-args").Output);
        Assert.Contains("called with: --daemon", Run(Root + "/bin/brinefen-agent-daemon.sh").Output);
        Assert.True(File.Exists(Root + "/apps/brinefen-agent.pid"));
        Assert.Equal(ExitCode.AlreadyInstalled, server.Install("good-token").Exit);

        // A script that another user left in the shared temp folder is neither run nor changed by uninstall.
        var leftover = Path.Combine(Path.GetTempPath(), "brinefen-uninstall-temp.sh");
        File.WriteAllText(leftover, "#!/bin/sh\necho left\n");
        Run("chown", "65534", leftover);
        Assert.Equal(ExitCode.Success, Installer("uninstall").Exit);
        Assert.Equal("#!/bin/sh\necho left\n", File.ReadAllText(leftover));
        File.Delete(leftover);
        string[] installed = [Root, "/usr/bin/brinefen", "/usr/local/bin/brinefen", "/etc/systemd/system/brinefen.service",
            "/etc/xdg/autostart/brinefen-app.desktop", "/var/tmp/velopack/BrinefenAgent"];
        Assert.All(installed, path => Assert.False(Path.Exists(path), path));
    }

    [Fact]
    public void Install_fails_on_an_unknown_token_and_on_a_feed_without_this_architecture()
    {
        using (var server = new StubServer(Path.Combine(Stubs, "feed")))
        {
            var (exit, output) = server.Install("unknown-token");
            Assert.Equal(ExitCode.InstallError, exit);
            Assert.Contains("401", output);
            Assert.Empty(server.Registrations());
        }

        Installer("uninstall");
        var emptyFeed = Directory.CreateTempSubdirectory().FullName;
        using (var server = new StubServer(emptyFeed))
        {
            Assert.Equal(ExitCode.SetupError, server.Install("good-token").Exit);
            Assert.False(File.Exists(AppImage));
        }

        Directory.Delete(emptyFeed);
    }

    // Each test ends by uninstalling whatever it left on the machine.
    public void Dispose() => Installer("uninstall");

    private static (ExitCode Exit, string Output) WithOsRelease(string osRelease, params string[] installArguments)
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, osRelease + "\n");
        var (exit, output) = Run(["unshare", "-m", "sh", "-c", "mount --bind \"$0\" /etc/os-release && exec \"$@\"", file,
            "dotnet", InstallerDll, "install", ..installArguments]);
        File.Delete(file);
        return ((ExitCode)exit, output);
    }

    private static (ExitCode Exit, string Output) Installer(params string[] arguments)
    {
        var (exit, output) = Run(["dotnet", InstallerDll, ..arguments]);
        return ((ExitCode)exit, output);
    }

    private static (int Exit, string Output) Run(params string[] command)
    {
        var start = new ProcessStartInfo(command[0]) { RedirectStandardOutput = true, RedirectStandardError = true };
        command[1..].ToList().ForEach(start.ArgumentList.Add);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + error.Result;
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private static string FindStubs(string directory) =>
        Directory.Exists(Path.Combine(directory, "stubs")) ? Path.Combine(directory, "stubs") : FindStubs(Path.GetDirectoryName(directory.TrimEnd('/'))!);

    // The stand-in RMM server from stubs/, on a free port of 127.0.0.1, accepting the token "good-token".
    private sealed class StubServer : IDisposable
    {
        private readonly Process _process;
        private readonly string _url;

        public StubServer(string feed)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _url = $"http://127.0.0.1:{port}";
            _process = Process.Start("python3", [Path.Combine(Stubs, "rmm_server.py"), "--port", $"{port}", "--feed", feed, "--token", "good-token"]);
            for (var tries = 0; !Connects(port) && tries < 100; tries++)
            {
                Thread.Sleep(100);
            }
        }

        public (ExitCode Exit, string Output) Install(string token)
        {
            Directory.CreateDirectory(Root + "/settings");
            File.WriteAllText(Root + "/settings/endpoint.json", JsonSerializer.Serialize(new { apiUrl = _url, updateServerUrl = _url }));
            return Installer("install", "--token", token);
        }

        public List<Dictionary<string, string?>> Registrations() =>
            JsonSerializer.Deserialize<List<Dictionary<string, string?>>>(new HttpClient().GetStringAsync(_url + "/devices").Result)!;

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }

        private static bool Connects(int port)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
