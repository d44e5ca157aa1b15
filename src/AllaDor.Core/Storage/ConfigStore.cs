/*
 * Reads and writes the application configuration as indented camelCase JSON under the local
 * application data folder, omitting null properties. Load tries the configured path, then two
 * fallback locations, and reads the first file that exists. Save always writes to the configured
 * path and creates its folder when needed, so a configuration found at a fallback is written to
 * the primary location on the next save.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using AllaDor.Contracts.Models;

namespace AllaDor.Core.Storage;

public sealed class ConfigStore
{
    private readonly string _configPath;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private static string GetDefaultConfigPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, "RENLELIN", "renlelin.json");
    }

    private static string GetPasConfigPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, "PAS", "pas.json");
    }

    private static string GetLegacyConfigPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(appData, "AllaDor", "allador.json");
    }

    public ConfigStore(string? configPath = null)
    {
        _configPath = configPath ?? GetDefaultConfigPath();
    }

    public string ConfigPath => _configPath;

    public AppConfig Load()
    {
        var candidates = new[] { _configPath, GetPasConfigPath(), GetLegacyConfigPath() };
        foreach (var path in candidates)
        {
            // The first existing file is used even if it fails to parse; the error is not skipped
            // in favour of the next candidate.
            if (File.Exists(path))
                return ReadConfigFile(path);
        }

        // With no file anywhere, defaults are returned and nothing is written.
        return new AppConfig();
    }

    private static AppConfig ReadConfigFile(string path)
    {
        try
        {
            var json = File.ReadAllText(path);
            // A file holding JSON null yields default settings, and any read or parse failure is
            // rethrown with the path.
            return JsonSerializer.Deserialize<AppConfig>(json, JsonOptions) ?? new AppConfig();
        }
        catch (Exception ex)
        {
            throw new InvalidDataException($"配置文件无法读取：{path}（{ex.Message}）", ex);
        }
    }

    public void Save(AppConfig config)
    {
        var dir = Path.GetDirectoryName(_configPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        var json = JsonSerializer.Serialize(config, JsonOptions);
        File.WriteAllText(_configPath, json);
    }
}
