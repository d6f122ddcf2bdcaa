/*
 * Base for settings services that load one JSON file from the settings directory into Config.
 * Until Initialize runs, or when the file is missing or parses to null, Config is a fresh T().
 * Values read through Config reflect the file only after Initialize has been called.
 */
using System.Text.Json;
using Brinefen.Agent.DataModels.Interfaces.Configuration;
using Brinefen.Agent.DataModels.Interfaces.IO;
using Serilog;

namespace Brinefen.Agent.Configuration.Services;

public abstract class ConfigServiceBase<T>(ILogger logger, IEnvironmentLinux environment, IFileSystemTools fileSystemTools, string fileName)
    where T : new()
{
    protected T Config { get; private set; } = new();

    public void Initialize()
    {
        var path = Path.Combine(environment.SettingsPath, fileName);
        var json = fileSystemTools.ReadAllText(path);
        if (json == null)
        {
            logger.Warning("{Path} not found, using default settings", path);
            return;
        }

        // Malformed JSON makes Deserialize throw here, and Config keeps its previous value.
        Config = JsonSerializer.Deserialize<T>(json, JsonSerializerOptions.Web) ?? new T();
        logger.Information("Settings loaded from {Path}", path);
    }
}
