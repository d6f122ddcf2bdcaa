namespace Installer.Models;

/// <summary>The RMM API's answer to a device registration.</summary>
public class CreatedDeviceInfo
{
    public string Uuid { get; set; } = string.Empty;
    public string ComputerUuid { get; set; } = string.Empty;
}
