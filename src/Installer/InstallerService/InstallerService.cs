namespace Installer.Services;

public class InstallationOptions
{
    public string InstallationToken { get; init; } = string.Empty;
    public bool SkipOsCheck { get; init; } = false;
}
