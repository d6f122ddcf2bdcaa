/*
 * Installs a Linux agent as a root systemd service and removes it again. InstallAsync checks the
 * OS, the token, any existing install and root rights, then installs the dependencies and the .NET
 * runtime and creates directories. It then downloads the newest Velopack AppImage for the CPU
 * architecture, moves it into place and pre-fetches its nupkg. Next it registers the device with
 * the server and stores its uuid. Last it renders Resources templates into wrapper scripts, a
 * systemd unit and an XDG autostart entry, links the CLI and starts the service. UninstallAsync
 * renders the uninstall template into a temp file and runs it; both paths shell out through
 * RunCommand and share CreateFromTemplateAsync.
 */
using System.CommandLine;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Agent.Common;
using Agent.Common.Configuration;
using Agent.Common.Constants;
using Agent.Common.Extensions;
using Agent.Common.Models;
using Agent.Common.Services;
using Agent.Common.Services.DependencyManagers;
using CSharpFunctionalExtensions;
using Installer.Json;
using Installer.Models;
using Serilog;
using Brinefen.Agent.Api;
using Brinefen.Agent.Configuration.Posix.Services;
using Brinefen.Agent.DataModels.Contracts.Configuration;
using Brinefen.Agent.DataModels.Interfaces.Configuration;
using Brinefen.Agent.DataModels.Interfaces.Processes;
using Brinefen.Agent.DataModels.Interfaces.Setup;
using Brinefen.Agent.DataModels.Interfaces.SystemControl;
using Brinefen.Agent.DataModels.Interfaces.SystemInformation;
using Brinefen.Agent.DataModels.Interfaces.SystemInformation.Contracts;
using Brinefen.Agent.Logging;
using Brinefen.Agent.Processes.Posix.Services;
using Brinefen.Agent.IO.Tools;
using Velopack;

namespace Installer.Services;

/// <summary>
/// The primary-constructor parameters are copied into the private fields below, and every method
/// works through those fields.
/// </summary>
public class AgentInstallerService(
 IEnvironmentLinux environment,
 IOsDetectionService osDetectionService,
 IDependencyManagerResolver dependencyManagerResolver,
 IDotNetRuntimeEnsurer dotNetRuntimeEnsurer,
 IPosixProcessService processService,
 IHostnameService hostnameService,
 HttpClient httpClient)
 : IAgentInstallerService
{
 private IEnvironmentLinux _environment = environment;
 private IOsDetectionService _osDetectionService = osDetectionService;
 private IDependencyManagerResolver _dependencyManagerResolver = dependencyManagerResolver;
 private IDotNetRuntimeEnsurer _dotNetRuntimeEnsurer = dotNetRuntimeEnsurer;
 private IPosixProcessService _processService = processService;
 private IHostnameService _hostnameService = hostnameService;
 private HttpClient _httpClient = httpClient;
 /// <summary>
 /// Used as the unit name for systemctl enable, start, is-active and status; it must match the file
 /// name written to /etc/systemd/system/brinefen.service in CreateSystemdServicesAsync.
 /// </summary>
 private const string SystemdServiceName = "brinefen";
 private const string UserAppName = "brinefen-app";
 /// <summary>
 /// Written only when /etc/xdg/autostart exists; it is also echoed in the install summary even if
 /// that step was skipped.
 /// </summary>
 private const string UserAppXdgDesktopConfigPath = "/etc/xdg/autostart/brinefen-app.desktop";

 /// <summary>
 /// Each script name is both the template file name under Resources and the output file name under
 /// BinPath.
 /// </summary>
 private const string AgentAppScriptName = "brinefen-agent-app.sh";
 private const string DaemonAppScriptName = "brinefen-agent-daemon.sh";
 private const string CliScriptName = "brinefen-cli.sh";
 private const string UninstallScriptName = "uninstall.sh";
 private const string VelopackPackageId = "BrinefenAgent";
 /// <summary>
 /// The pre-fetched nupkg is placed in this directory, which PreDownloadNupkgPackageAsync creates
 /// when it is missing.
 /// </summary>
 private const string VelopackPackagesPath = "/var/tmp/velopack/BrinefenAgent/packages";
 /// <summary>
 /// Returns the server-assigned device uuid, or null when the API reports failure or anything
 /// throws, so the caller only has to test for null or empty. The machine hostname is sent as
 /// CustomerName together with the token.
 /// </summary>
 private async Task<string?> RegisterAgentAsync(IEndpointConfig endpointConfig, string installationToken)
 {
   try
   {
     var computerUuidService = new ComputerUuidService(Log.Logger, FileSystemTools.Default);
     var jalmetecApi = new JalmetecApi(endpointConfig, computerUuidService, new DeviceConfig(), new AgentTypeProvider());
     Log.Information("Registering agent using installation token");

     var hostname = await _hostnameService.GetLinuxHostnameAsync();
     var request = new SetupData
     {
      CustomerName = hostname,
      Token = installationToken
     };
     var result = await jalmetecApi.CreateDeviceAsync<CreatedDeviceInfo>(request);

     if (result.IsFailure)
     {
      Log.Fatal("Failed to register agent: {error}", result.Error);
      return null;
     }

     // The server's ComputerUuid is handed to the uuid service before the device uuid is returned;
     // only the device uuid reaches the caller.
     computerUuidService.Uuid = result.Value.ComputerUuid;

     return result.Value.Uuid;
   }
   catch (Exception ex)
   {
    Log.Fatal(ex, "Failed to register agent");
    return null;
   }
 }

 public async Task<ExitCode> InstallAsync(InstallationOptions options,
	 CancellationToken cancellationToken = default)
 {
  // The scope is disposed when the method returns, on every exit path.
  using var _ = LogScope.Push(false, nameof(InstallAsync));
	
  try
  {
	  Log.Information("Starting installation...");
	  var osInfo = _osDetectionService.GetOsInfo();
	  Log.Information("Operating System detected: {OsInfo}", osInfo);

	  // This OS type drives both the dependency manager choice and the .NET runtime install,
	  // including in compatibility mode.
	  var effectiveOsType = osInfo.Type;

	  // Three outcomes: a family-compatible OS without --skip-os-check returns UnsupportedOs, the
	  // same OS with the flag continues with warnings, and any other type that IsSupported rejects
	  // returns UnsupportedOs regardless of the flag.
	  if (osInfo.IsFamilyCompatible)
	  {
		  // OS is compatible but not officially supported
		  if (!options.SkipOsCheck)
		  {
			  Log.Fatal("Operating system {OsInfo} is not officially supported. " +
			                 "Supported distributions are: Ubuntu, Debian, RHEL, CentOS, Fedora. " +
			                 "Use --skip-os-check to attempt installation on compatible systems.", osInfo);

			  return ExitCode.UnsupportedOs;
		  }

		  // Override OS check - logging security disclaimers
		  Log.Warning("*** UNSUPPORTED OS OVERRIDE ACTIVE ***");
		  Log.Warning("This distribution is not officially supported by Brinefen RMM Agent.");
		  Log.Warning("Proceeding in compatibility mode for the {CompatibleType} family because --skip-os-check was specified.", effectiveOsType);
		  Log.Warning("Installation may fail or the agent may behave unexpectedly. Proceed at your own risk.");
	  }
	  else if (!osInfo.Type.IsSupported())
	  {
		  // OS is not supported and not compatible - always stop
		  Log.Fatal("Unsupported operating system: {OsInfo}. " +
		                 "Supported distributions are: Ubuntu, Debian, RHEL, CentOS, Fedora. " +
		                 "Installation cannot proceed.", osInfo);

		  return ExitCode.UnsupportedOs;
	  }

	  // This exception is caught by the outer handler, so a missing token ends with
	  // ExitCode.UnsupportedOs, not an unhandled exception.
	  if (string.IsNullOrWhiteSpace(options.InstallationToken))
   {
    Log.Error("Installation token is required but was not provided.");
    throw new ArgumentException("Installation token cannot be null, empty, or whitespace.", nameof(options.InstallationToken));
   }

   // This runs before the root check, so a non-root user on an installed machine gets
   // AlreadyInstalled.
   if (IsAlreadyInstalled())
   {
    Log.Error("Agent is already installed.");
    return ExitCode.AlreadyInstalled;
   }

   if (!HasRootPrivileges())
   {
    Log.Error("Root privileges required for installation.");
    return ExitCode.NoPrivileges;
   }

   // A runtime failure is mapped to UnsupportedOs; exceptions thrown by the dependency manager go
   // to the outer catch instead.
   var dependenciesInstallationResult = await InstallDependenciesAsync(effectiveOsType, cancellationToken);

   if (dependenciesInstallationResult.IsFailure)
   {
    return ExitCode.UnsupportedOs;
   }

   // The directories must exist first, because the download below writes into DownloadPath and
   // later steps write into BinPath and SettingsPath.
   await CreateDirectoriesAsync();

   // Initialize must run before UpdateServerUrl is read; the same object is later passed to
   // RegisterAgentAsync as its endpoint config.
   var endpointService = new EndpointConfigService(Log.Logger, _environment, FileSystemTools.Default);
   endpointService.Initialize();

   var downloadResult = await DownloadLatestAppImageAsync(endpointService.UpdateServerUrl, _environment.DownloadPath, cancellationToken);
   if (downloadResult == null)
   {
    Log.Error("Failed to download AppImage.");
    return ExitCode.SetupError;
   }

   // Besides placing the AppImage at HostApplicationPath, this deletes the downloaded copy, and it
   // rethrows on failure.
   await CopyAppImageAsync(downloadResult.AppImagePath, cancellationToken);

    // Pre-download errors are logged and swallowed inside, so this step can never stop the
    // install.
    await PreDownloadNupkgPackageAsync(endpointService.UpdateServerUrl, downloadResult.Release, cancellationToken);

   var deviceUuid = await RegisterAgentAsync(endpointService, options.InstallationToken);

   if(string.IsNullOrEmpty(deviceUuid))
   {
    Log.Error("Failed to register agent with server.");
    return ExitCode.InstallError;
   }

   // A failure here rethrows and lands in the outer catch.
   await SaveDeviceConfigAsync(deviceUuid);

   // Scripts go into BinPath before the symlinks that point at the CLI script there, and the
   // service is started only after its unit file and daemon-reload.
   await CreateWrapperScriptsAsync(cancellationToken);
   await CreateSystemdServicesAsync(cancellationToken);
   await CreateXdgAppStartupConfigAsync(cancellationToken);
   await CreateSymbolicLinksAsync();
   await EnableAndStartServicesAsync(cancellationToken);

   Log.Information("Installation completed successfully!");
   Log.Information("Agent installed to: {EnvRootPath}", _environment.BrinefenMspRootPath);
   Log.Information("Services created and started:");
   Log.Information("  - {SystemdServiceName} (system daemon)", SystemdServiceName);
   Log.Information("XDG desktop application configuration created:");
   Log.Information("  - {XdgDesktopConfigPath}", UserAppXdgDesktopConfigPath);
   Log.Information("Uninstall script available at: {UninstallScriptPath}", _environment.UninstallScriptPath);
   Log.Information("Installation completed successfully");
  }
  catch (Exception ex)
  {
   // Every exception that reaches this point, whatever step raised it, is reported as
   // UnsupportedOs.
   Log.Fatal(ex, "Installation failed");
   return ExitCode.UnsupportedOs;
  }

  return ExitCode.Success;
 }

 /// <summary>
 /// Returns a failure Result only when the .NET runtime cannot be ensured; errors from the OS
 /// dependency manager propagate as exceptions to InstallAsync.
 /// </summary>
 private async Task<IResult> InstallDependenciesAsync(OsType effectiveOsType, CancellationToken cancellationToken = default)
 {
    var dependencyManager = _dependencyManagerResolver.Resolve(effectiveOsType);

    Log.Information("Dependencies verification...");

    Log.Information("Installing other os specific dependencies...");
	await dependencyManager.InstallAgentDependenciesAsync(cancellationToken);
	Log.Information("Other os specific dependencies installed successfully");

	// Install dotnet runtime
    Log.Information("Installing dotnet...");
	var runtimeResult = await _dotNetRuntimeEnsurer.EnsureDotNetRuntimeInstalledAsync(effectiveOsType, 10, cancellationToken);

    if (runtimeResult.IsFailure)
    {
     var msg = "Failed to ensure .NET runtime is installed";
     Log.Error(msg);
     return Result.Failure(msg);
    }

    Log.Information("Dependencies verification completed successfully");

    return Result.Success();
 }

 /// <summary>
 /// The JSON holds a DeviceConfig whose only assigned property is DeviceUuid; it is written to
 /// SettingsPath/device.json, and any error is logged and rethrown.
 /// </summary>
 private async Task SaveDeviceConfigAsync(string deviceUuid)
 {
  try
  {
     var deviceConfig = new DeviceConfig { DeviceUuid = deviceUuid };
     var devicePath = Path.Combine(_environment.SettingsPath, "device.json");

     var json = JsonSerializer.Serialize(deviceConfig);
	 await FileSystemTools.Default.WriteAllTextAsync(devicePath, json, true);

    Log.Information("device.json created at {path} with value @{value}", devicePath, json);
  }
  catch (Exception ex)
  {
    Log.Fatal(ex, "Failed to create device.json");
    throw;
  }
 }

 /// <summary>
 /// Requires root, renders the uninstall template into a temp file, makes it executable and runs
 /// it; a non-successful script result or any exception returns UninstallError, and the finally
 /// block removes the temp file in every case.
 /// </summary>
 public async Task<ExitCode> UninstallAsync(CancellationToken cancellationToken = default)
 {
   using var _ = LogScope.Push(false, nameof(UninstallAsync));

   string? tempScriptPath = null;
   try
   {
    Log.Information("Starting uninstallation...");

    if (!HasRootPrivileges())
    {
     Log.Error("Root privileges required for uninstallation.");
     return ExitCode.NoPrivileges;
    }

    Log.Debug("Creating uninstall script from template...");

    // Process the uninstall script template with actual paths
    var uninstallScriptContent = await CreateFromTemplateAsync(
     UninstallScriptName,
     new Dictionary<string, string>
     {
      { "APP_IMAGE_PATH", _environment.HostApplicationPath },
      { "PIDFILE_PATH", _environment.ApplicationsRootPath },
      { "INSTALL_PATH", _environment.BrinefenMspRootPath },
     }, cancellationToken);

    // Create a temporary script file
    tempScriptPath = Path.GetTempFileName();

    await File.WriteAllTextAsync(tempScriptPath, uninstallScriptContent, cancellationToken);
    RunCommand("chmod", $"755 {tempScriptPath}");

    Log.Debug("Uninstall script created at temporary location: {TempScriptPath}", tempScriptPath);

    Log.Debug("Executing uninstall script: {TempScriptPath}", tempScriptPath);

    // Execute the temporary script (this will handle all service cleanup, file removal, etc.)
    var result = await _processService.ExecuteCommandAsync(tempScriptPath, string.Empty, 300, cancellationToken: cancellationToken);

    Log.Information("Check uninstall logs in: /tmp/brinefen.uninstall.log");

    if (!result.IsSuccessful())
    {
     Log.Error("Uninstall script failed with exit code: {ExitCode}", result.ExitCode);
     return ExitCode.UninstallError;
    }

    Log.Information("Uninstallation completed successfully.");

  }
  catch (Exception ex)
  {
   Log.Fatal(ex, "Uninstallation failed");
   return ExitCode.UninstallError;
  }
  finally
  {
   // Clean up the temporary script file
   if (!string.IsNullOrEmpty(tempScriptPath) && File.Exists(tempScriptPath))
   {
    try
    {
     File.Delete(tempScriptPath);
     Log.Debug("Temporary uninstall script cleaned up: {TempScriptPath}", tempScriptPath);
    }
    catch (Exception ex)
    {
     Log.Warning(ex, "Failed to clean up temporary uninstall script: {TempScriptPath}", tempScriptPath);
    }
   }
  }

  return ExitCode.Success;
 }

 /// <summary>
 /// Installation is detected solely by the AppImage file at HostApplicationPath, so a partial
 /// install without it counts as not installed.
 /// </summary>
 private bool IsAlreadyInstalled()
 {
  return File.Exists(_environment.HostApplicationPath);
 }

 /// <summary>
 /// Root is identified by effective UID 0 only.
 /// </summary>
 private static bool HasRootPrivileges()
 {
  return UserHelper.GetUid() == 0;
 }

 /// <summary>
 /// Runs synchronously and returns a completed task. Missing directories are created, and three of
 /// them are then chmodded to 755 whether they were just created or already existed; chmod failures
 /// only warn.
 /// </summary>
 private Task CreateDirectoriesAsync()
 {
  Log.Information("Creating directories...");

  var directories = new[]
  {
   _environment.BrinefenMspRootPath,
   _environment.ApplicationsRootPath,
   _environment.LogsPath,
   _environment.SettingsPath,
   _environment.ResourcesPath,
   _environment.DownloadPath,
   _environment.AppsStorage,
   _environment.BinPath,
  };

  // Directories that needs permissions to avoid warning logs
  var permissionRequiredDirsToBeSet = new[]
  {
    _environment.BrinefenMspRootPath,
    _environment.ApplicationsRootPath,
    _environment.BinPath,
  };

  foreach (var dir in directories)
  {
   if (!Directory.Exists(dir))
   {
    Directory.CreateDirectory(dir);
    Log.Information("Created directory: {Directory}", dir);
   }
  }

  foreach (var dir in permissionRequiredDirsToBeSet)
  {
   SetDirectoryPermissions(dir, "755");
  }

  return Task.CompletedTask;
 }

 private void SetDirectoryPermissions(string directoryPath, string permissions)
 {
  try
  {
	  // The path is quoted so directories with spaces pass as one argument; failures are logged as
	  // warnings and never thrown.
	  var result = _processService.ExecuteCommand("chmod", $"{permissions} \"{directoryPath}\"", 60);

    if (result.IsSuccessful())
    {
     Log.Information("Set permissions {Permissions} on directory: {DirectoryPath}", permissions, directoryPath);
    }
    else
    {
     Log.Warning("Failed to set permissions on {DirectoryPath}: {ResultErrorMessage}", directoryPath, result.ErrorMessage);
    }
  }
  catch (Exception ex)
  {
    Log.Warning(ex, "Failed to set permissions on directory: {DirectoryPath}", directoryPath);
  }
 }

 /// <summary>
 /// Maps the process architecture to the release channel name used in the feed URL and file name.
 /// Any other architecture throws, which DownloadLatestAppImageAsync catches and turns into a null
 /// result.
 /// </summary>
 private string GetCurrentArchitecture()
 {
  var architecture = RuntimeInformation.ProcessArchitecture;
  return architecture switch
  {
   Architecture.X64 => "x64",
   Architecture.Arm64 => "arm64",
   _ => throw new PlatformNotSupportedException($"Unsupported architecture: {architecture}")
  };
 }

 /// <summary>
 /// Builds the feed URL from the channel. For example, an updateUrl of "U/" and channel "x64"
 /// becomes "U/releases.x64.json". Any failure is logged and yields null, despite the non-nullable
 /// return type.
 /// </summary>
 private async Task<VelopackAssetFeed> FetchReleasesAsync(string updateUrl, string channel, CancellationToken cancellationToken = default)
 {
  try
  {
	  Log.Information("Update url: {url}", updateUrl);

      var releasesUrl = $"{updateUrl?.TrimEnd('/')}/releases.{channel}.json";

      Log.Information("Fetching releases from: {ReleasesUrl}", releasesUrl);

      // Fetch and deserialize the JSON
      var response = await _httpClient.GetStringAsync(releasesUrl, cancellationToken);

      try
      {
          // The semantic-version converter parses the Version strings, and the enum converter
          // reads the asset Type as text so it can be compared with VelopackAssetType.Full.
          var jsonOptions = new JsonSerializerOptions()
          {
              Converters = { new SemanticVersionConverter(), new JsonStringEnumConverter() }
          };

          // Deserialize into AssetFeed - this is the correct type for velopack update feeds
          var assetFeed = JsonSerializer.Deserialize<VelopackAssetFeed>(response, jsonOptions);

          if (assetFeed == null)
          {
              throw new InvalidOperationException("Failed to deserialize the asset feed.");
          }

          Log.Debug("Successfully loaded AssetFeed from {releasesUrl} with {Count} assets", releasesUrl, assetFeed.Assets?.Length ?? 0);

          return assetFeed;
      }
      catch (JsonException jsonEx)
      {
          throw new InvalidOperationException("Failed to parse JSON from release file", jsonEx);
      }
      catch (Exception ex)
      {
          throw new InvalidOperationException("Failed to load release file", ex);
      }

  }
  catch (Exception ex)
  {
   Log.Error(ex, "Failed to fetch releases from {Channel}", channel);
   return null!;
  }
 }

 /// <summary>
 /// Keeps only Full assets and takes the highest Version, so 1.10.0 ranks above 1.9.0 through
 /// semantic comparison; it returns null when there is none. A null Assets array would throw here,
 /// which the caller's catch converts to null.
 /// </summary>
 private VelopackAsset GetLatestFullRelease(VelopackAssetFeed releases)
 {
  return releases.Assets
		.Where(asset => asset.Type == VelopackAssetType.Full)
		.OrderByDescending(asset => asset.Version)
		.FirstOrDefault()!;
 }

 /// <summary>
 /// For example, version 1.2.3 on x64 yields "BrinefenAgent-x64-1.2.3.AppImage"; the same name is
 /// used for the download URL and the local file.
 /// </summary>
 private string ConstructAppImageName(SemanticVersion version,
  string architecture)
 {
  return $"BrinefenAgent-{architecture}-{version}.AppImage";
 }

 /// <summary>
 /// Returns the local AppImage path plus the chosen asset, or null on a missing feed, no Full
 /// release, a non-success HTTP status or any exception; InstallAsync maps null to SetupError.
 /// </summary>
 private async Task<LatestReleaseInfo> DownloadLatestAppImageAsync(string updateUrl, string downloadPath, CancellationToken cancellationToken = default)
 {
  try
  {
   Log.Information("Downloading latest AppImage...");

   // Detect architecture
   var architecture = GetCurrentArchitecture();
   Log.Information("Detected architecture: {Architecture}", architecture);

   var releases = await FetchReleasesAsync(updateUrl, architecture, cancellationToken);

   if(releases == null)
   {
    Log.Error("Failed to fetch releases information");
    return null!;
   }

   // Get the latest 'Full' release
   var latestRelease = GetLatestFullRelease(releases);

   if(latestRelease == null)
   {
    Log.Error("No Full release found in releases");
    return null!;
   }

   Log.Information("Latest release found: {LatestReleaseVersion}", latestRelease.Version);

   // Construct AppImage filename with architecture
   var appImageName = ConstructAppImageName(latestRelease.Version, architecture);
   var tmpAppImagePath = Path.Combine(downloadPath, appImageName);

   // Remove existing file if it exists
   if (File.Exists(tmpAppImagePath))
   {
    File.Delete(tmpAppImagePath);
   }


    var appImageUrl = $"{updateUrl?.TrimEnd('/')}/{appImageName}";

    Log.Information("Downloading AppImage: {AppImageName}", appImageName);
    Log.Information("From: {AppImageUrl}", appImageUrl);

   // Download the AppImage
   using var response = await _httpClient.GetAsync(appImageUrl, cancellationToken);

   // A non-success status returns before any file is created, so no partial file is left behind.
   if (!response.IsSuccessStatusCode)
   {
    Log.Fatal("Failed to download AppImage: HTTP {StatusCode}", response.StatusCode);
    return null!;
   }

   // Write to file
   await using var fileStream = File.Create(tmpAppImagePath);
   await response.Content.CopyToAsync(fileStream, cancellationToken);
   await fileStream.FlushAsync(cancellationToken);

   var fileInfo = new FileInfo(tmpAppImagePath);
   Log.Information("AppImage downloaded: {Path} ({Size} bytes)", tmpAppImagePath, fileInfo.Length);

    return new LatestReleaseInfo(tmpAppImagePath, latestRelease);
  }
  catch (Exception ex)
  {
   Log.Fatal(ex, "Failed to download AppImage");
   return null!;
  }
 }

 /// <summary>
 /// Pre-downloads the nupkg package matching the current AppImage version into the Velopack packages folder.
 /// This ensures the AppImage can run immediately after installation without waiting for an update cycle.
 /// </summary>
 private async Task PreDownloadNupkgPackageAsync(string updateUrl, VelopackAsset latestRelease,
  CancellationToken cancellationToken = default)
 {
  try
  {
   // The nupkg is fetched under the asset's FileName from the same base URL as the AppImage; an
   // empty name skips the step.
   var nupkgFileName = latestRelease.FileName;

   if (string.IsNullOrEmpty(nupkgFileName))
   {
    Log.Warning("No nupkg filename found in release info, skipping pre-download");
    return;
   }

   // Ensure the packages directory exists
   if (!Directory.Exists(VelopackPackagesPath))
   {
    Directory.CreateDirectory(VelopackPackagesPath);
    Log.Information("Created Velopack packages directory: {Path}", VelopackPackagesPath);
   }

   var nupkgPath = Path.Combine(VelopackPackagesPath, nupkgFileName);

   // Skip if already downloaded
   if (File.Exists(nupkgPath))
   {
    Log.Information("Nupkg package already exists at: {Path}, skipping pre-download", nupkgPath);
    return;
   }

   var nupkgUrl = $"{updateUrl?.TrimEnd('/')}/{nupkgFileName}";

   Log.Information("Pre-downloading nupkg package: {FileName}", nupkgFileName);
   Log.Information("From: {Url}", nupkgUrl);

   using var response = await _httpClient.GetAsync(nupkgUrl, cancellationToken);

   if (!response.IsSuccessStatusCode)
   {
    Log.Warning("Failed to pre-download nupkg package: HTTP {StatusCode}. The agent will download it during the first update check.", response.StatusCode);
    return;
   }

   await using var fileStream = File.Create(nupkgPath);
   await response.Content.CopyToAsync(fileStream, cancellationToken);
   await fileStream.FlushAsync(cancellationToken);

    var fileInfo = new FileInfo(nupkgPath);
    Log.Information("Nupkg package pre-downloaded: {Path} ({Size} bytes)", nupkgPath, fileInfo.Length);
  }
  catch (Exception ex)
  {
    // This is non-fatal since Velopack will download it during the first update check if missing
    Log.Warning(ex, "Failed to pre-download nupkg package. The agent will download it during the first update check");
  }
 }

 /// <summary>
 /// Replaces HostApplicationPath with the downloaded AppImage, marks it 755 and deletes the
 /// download. Errors are logged and rethrown so InstallAsync stops.
 /// </summary>
 private async Task CopyAppImageAsync(string downloadedAppImagePath, CancellationToken ct = default)
 {
  try
  {
	  Log.Information("Copying AppImage to final location...");

      // Determine the target AppImage name (without version)
      var appImagePath =  _environment.HostApplicationPath;


     if (File.Exists(appImagePath))
     {
         File.Delete(appImagePath);
         Log.Information("Removed existing AppImage: {AppImagePath}", appImagePath);
      }

     // File.Copy is called without overwrite, so it relies on the delete above having removed any
     // earlier AppImage.
     await Task.Run(() => File.Copy(downloadedAppImagePath, appImagePath), ct);
     RunCommand("chmod", $"755 {appImagePath}");

    // Clean up temporary download
    if (File.Exists(downloadedAppImagePath) && downloadedAppImagePath != appImagePath)
    {
     File.Delete(downloadedAppImagePath);
     Log.Information("Cleaned up temporary AppImage: {DownloadedAppImagePath}", downloadedAppImagePath);
    }

    Log.Information("AppImage copied to: {AppImagePath}", appImagePath);

  }
  catch (Exception ex)
  {
   Log.Fatal(ex, "Failed to copy AppImage");
   throw;
  }
 }

 /// <summary>
 /// Skips quietly with a warning when /etc/xdg/autostart is absent; otherwise writes the rendered
 /// desktop entry there and marks it 755.
 /// </summary>
 private async Task CreateXdgAppStartupConfigAsync(CancellationToken ct = default)
 {
  Log.Information("Creating user-level XDG app startup entries...");

  if(!Directory.Exists("/etc/xdg/autostart"))
  {
    Log.Warning("XDG is not present in the system. Skipping creation of user-level XDG app startup entries...");
    return;
  }

  var content = await CreateFromTemplateAsync("brinefen-agent-app.desktop", new Dictionary<string, string>
  {
   { "BIN_PATH", _environment.BinPath },
   { "INSTALL_PATH", _environment.BrinefenMspRootPath },
  }, ct);

  await File.WriteAllTextAsync(UserAppXdgDesktopConfigPath, content, ct);
  RunCommand("chmod", $"755 {UserAppXdgDesktopConfigPath}");

  Log.Information("XDG app startup entries created");
 }

 /// <summary>
 /// After the unit file is written, daemon-reload makes systemd read it, which the enable and start
 /// steps later depend on.
 /// </summary>
 private async Task CreateSystemdServicesAsync(CancellationToken ct = default)
 {
  Log.Information("Creating systemd services...");

  // System service
  var systemServiceContent = await CreateFromTemplateAsync("brinefen-agent.service", new Dictionary<string, string>
  {
   { "BIN_PATH", _environment.BinPath },
   { "PIDFILE_PATH", _environment.ApplicationsRootPath },
   { "INSTALL_PATH", _environment.BrinefenMspRootPath },
  }, ct);
  await File.WriteAllTextAsync("/etc/systemd/system/brinefen.service", systemServiceContent, ct);

  RunCommand("systemctl", "daemon-reload");

  Log.Information("Systemd services created");
 }

 /// <summary>
 /// All four templates get the same three placeholders; any failure is logged and rethrown,
 /// stopping the install partway through the list.
 /// </summary>
 private async Task CreateWrapperScriptsAsync(CancellationToken ct = default)
 {
  try
  {
   string[] scriptsToCopy = { CliScriptName, DaemonAppScriptName, AgentAppScriptName, UninstallScriptName };

   foreach (var script in scriptsToCopy)
   {
    Log.Information("Creating wrapper script: {Script}", script);

    var scriptContent = await CreateFromTemplateAsync(script,new Dictionary<string, string>
    {
        { "APP_IMAGE_PATH", _environment.HostApplicationPath },
        { "PIDFILE_PATH", _environment.ApplicationsRootPath },
        { "INSTALL_PATH", _environment.BrinefenMspRootPath },
    }, ct);

    var wrapperScriptPath = Path.Combine(_environment.BinPath, script);

    await File.WriteAllTextAsync(wrapperScriptPath, scriptContent, ct);
    RunCommand("chmod", $"755 {wrapperScriptPath}");

    Log.Information("Wrapper script created at: {WrapperScriptPath}", wrapperScriptPath);
   }
  }
  catch (Exception ex)
  {
    Log.Fatal(ex, "Failed to create wrapper script");
    throw;
  }
 }

 /// <summary>
 /// Templates are read from Resources next to the running executable; a missing template throws
 /// FileNotFoundException, which is logged and rethrown.
 /// </summary>
 private async Task<string> CreateFromTemplateAsync(string templateFileName, Dictionary<string, string> replacements, CancellationToken cancellationToken = default)
 {
  try
  {
   // Templates are in Resources directory relative to the executable location
   var appDirectory = AppContext.BaseDirectory;
   var resourcesPath = Path.Combine(appDirectory, "Resources", templateFileName);

   if (!File.Exists(resourcesPath))
   {
    throw new FileNotFoundException($"Template file not found: {resourcesPath}");
   }

    var content = await File.ReadAllTextAsync(resourcesPath, cancellationToken);

    // Replace placeholders with actual paths
    foreach (var replacement in replacements)
    {
     // The interpolated string expands to the key in double braces, so BIN_PATH replaces every
     // "{{BIN_PATH}}". Placeholders with no matching key stay in the output unchanged.
     content = content.Replace($"{{{{{replacement.Key}}}}}", replacement.Value);
    }

    return content;
  }
  catch (Exception ex)
  {
    Log.Fatal(ex, "Failed to create from template: " + templateFileName);
    throw;
  }
 }

 /// <summary>
 /// Service trouble never fails the install: after enable, start with a 30-second timeout and a
 /// 2-second pause, a status other than "active" only logs warnings and detailed status.
 /// </summary>
 private async Task EnableAndStartServicesAsync(CancellationToken ct = default)
 {
  Log.Information("Enabling and starting services...");

  // Enable and start system service
  RunCommand("systemctl", $"enable {SystemdServiceName}");

  // Start the system service with timeout and better error handling
  Log.Information("Starting system daemon service...");
  RunCommand("systemctl", $"start {SystemdServiceName}", TimeSpan.FromSeconds(30));

  // Wait a moment for the service to initialize
  await Task.Delay(2000, ct);

  // Check the status of the system service
  var systemdServiceStatus = await RunCommandWithOutputAsync("systemctl", $"is-active {SystemdServiceName}");
  // RunCommandWithOutputAsync returns an empty string when the command fails, and that also fails
  // this comparison and takes the warning branch.
  if (systemdServiceStatus.Trim() != "active")
  {
   Log.Warning("Service may not have started correctly. Status: {Status}", systemdServiceStatus);

   // Get more details about the service status
   var detailedStatus = await RunCommandWithOutputAsync("systemctl", $"status {SystemdServiceName} --no-pager -l");

   Log.Information("Detailed service status:\n{Status}", detailedStatus);
  }
  else
  {
   Log.Information("System daemon service started successfully");
  }

  Log.Information("Services enabled and started");
 }

 /// <summary>
 /// Points /usr/bin/brinefen and /usr/local/bin/brinefen at the CLI script in BinPath, replacing
 /// whatever is there. If a directory sits at a target, File.Delete throws, and the rethrow stops
 /// the install.
 /// </summary>
 private Task CreateSymbolicLinksAsync()
 {
  Log.Information("Creating symbolic links to {CliScriptName}", CliScriptName);

  var cliScriptPath = Path.Combine(_environment.BinPath, CliScriptName);

  string[] targetPaths = ["/usr/bin/brinefen", "/usr/local/bin/brinefen"];

  foreach (var targetPath in targetPaths)
  {
   try
   {
		if (File.Exists(targetPath) || Directory.Exists(targetPath))
	   {
		   File.Delete(targetPath);
		   Log.Information("Removed existing symbolic link: {TargetPath}", targetPath);
	   }

    // A failing ln goes through RunCommand, so it only logs a warning and the success message
    // below is still written.
    RunCommand("ln", $"-s \"{cliScriptPath}\" \"{targetPath}\"");
    Log.Information("Created symbolic link: {TargetPath} -> {SourcePath}", targetPath, cliScriptPath);
   }

   catch (Exception ex)
   {
    Log.Fatal(ex, "Failed to create symbolic link at {TargetPath}", targetPath);
    throw;
   }
  }

  return Task.CompletedTask;
 }

 /// <summary>
 /// Converts the timeout to whole seconds, 60 by default and 30 for the service start. A
 /// non-successful result only warns, while exceptions from the process service are logged and
 /// rethrown.
 /// </summary>
 private void RunCommand(string command, string arguments, TimeSpan? timeout = null)
 {
  try
  {
	  var result = _processService.ExecuteCommand(command, arguments, (int)(timeout ?? TimeSpan.FromMinutes(1)).TotalSeconds);

    if (!result.IsSuccessful())
    {
     Log.Warning("Command failed: {Command} {Arguments} - {Error}", command, arguments, result.ErrorMessage);
    }
  }
  catch (Exception ex)
  {
   Log.Fatal(ex, "Error running command: " + command + " " + arguments);
   throw;
  }
 }

 /// <summary>
 /// Gives a 60 timeout to the process service; a failed command or an exception returns an empty
 /// string rather than throwing.
 /// </summary>
 private async Task<string> RunCommandWithOutputAsync(string command, string arguments)
 {
  try
  {
   var result = await _processService.ExecuteCommandAsync(command, arguments, 60);

   if (!result.IsSuccessful())
   {
    Log.Warning("Command failed: {Command} {Arguments} - {Error}", command, arguments, result.ErrorMessage);
    return string.Empty;
   }

	StringBuilder sb = new StringBuilder();
	result.Output.ToString(sb, "", "");
	return sb.ToString();
  }
  catch (Exception ex)
  {
   Log.Fatal(ex, "Error running command: " + command + " " + arguments);
   return string.Empty;
  }
 }

 /// <summary>
 /// Data structure for storing the information about the latest release to be installed.
 /// </summary>
 /// <param name="AppImagePath">Location of the downloaded AppImage file</param>
 /// <param name="Release">Release information</param>
 private record LatestReleaseInfo(string AppImagePath, VelopackAsset Release);
}
