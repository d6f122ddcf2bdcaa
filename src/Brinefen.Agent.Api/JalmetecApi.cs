/*
 * Registers this machine with the remote API. CreateDeviceAsync posts the customer name, token,
 * agent type, computer UUID and device UUID as web-style JSON to ApiUrl plus "/devices", then
 * deserializes the response body into the caller's type. A non-success status, a null body result,
 * an unreachable host and a timeout all come back as failed Results. Exceptions of other kinds,
 * such as a JsonException from a malformed body, are not caught here.
 */
using System.Text;
using System.Text.Json;
using Agent.Common.Configuration;
using Brinefen.Agent.DataModels.Contracts.Configuration;
using Brinefen.Agent.DataModels.Interfaces;
using Brinefen.Agent.DataModels.Interfaces.Configuration;
using Brinefen.Agent.DataModels.Interfaces.Setup;
using CSharpFunctionalExtensions;

namespace Brinefen.Agent.Api;

/// <summary>Client of the Brinefen RMM API.</summary>
public class JalmetecApi(IEndpointConfig endpointConfig, IComputerUuidService computerUuidService, DeviceConfig deviceConfig, AgentTypeProvider agentTypeProvider)
{
    /// <summary>
    /// One static client serves every instance. Its one-minute timeout surfaces as
    /// TaskCanceledException, which the catch below turns into a failure.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromMinutes(1) };

    /// <summary>Registers this machine as a device; the answer's JSON is read as T.</summary>
    public async Task<Result<T>> CreateDeviceAsync<T>(SetupData setupData)
    {
        // With the Web serializer options these become the camelCase fields customerName, token,
        // agentType, computerUuid and deviceUuid. A missing UUID is written as null.
        var request = new
        {
            setupData.CustomerName,
            setupData.Token,
            agentTypeProvider.AgentType,
            ComputerUuid = computerUuidService.Uuid,
            deviceConfig.DeviceUuid,
        };

        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(request, JsonSerializerOptions.Web), Encoding.UTF8, "application/json");
            // TrimEnd leaves one slash before "devices" whether or not ApiUrl ends with "/".
            using var response = await HttpClient.PostAsync($"{endpointConfig.ApiUrl.TrimEnd('/')}/devices", content);
            var body = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // A rejected call reads like "400 BadRequest: " followed by the response body.
                return Result.Failure<T>($"{(int)response.StatusCode} {response.StatusCode}: {body}");
            }

            var created = JsonSerializer.Deserialize<T>(body, JsonSerializerOptions.Web);
            // A body of the JSON literal null deserializes to null, which lands here as a failure.
            return created == null ? Result.Failure<T>("The API answered with no device") : Result.Success(created);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return Result.Failure<T>($"The API could not be reached: {ex.Message}");
        }
    }
}
