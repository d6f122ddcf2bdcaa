/*
 * Settings shapes: endpoint URLs start as empty strings, and DeviceUuid stays null until assigned.
 */
namespace Brinefen.Agent.DataModels.Contracts.Configuration;

public class EndpointConfig
{
    public string ApiUrl { get; set; } = string.Empty;
    public string UpdateServerUrl { get; set; } = string.Empty;
}

public class DeviceConfig
{
    public string? DeviceUuid { get; set; }
}
