/*
 * Loads and saves the application settings as indented JSON in the user's local application data
 * folder. Load never throws: a missing, unreadable or invalid file yields a default AppConfig.
 * Save replaces the file through a temporary copy.
 */
using TelviVo.Models;
using System.IO;
using System.Text.Json;

namespace TelviVo.Services;

public static class ConfigService
{
    public static readonly string ConfigFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TelviVo", "config.json");

    public static AppConfig Load()
    {
        try
        {
            if (File.Exists(ConfigFile))
            {
                var json = File.ReadAllText(ConfigFile);
                var loaded = JsonSerializer.Deserialize<AppConfig>(json);
                if (loaded is not null)
                {
                    // A config loaded from the file always gets a non-blank operator name and one
                    // of the three known themes; anything else becomes Claro.
                    if (string.IsNullOrWhiteSpace(loaded.OperatorName))
                        loaded.OperatorName = Environment.UserName;
                    loaded.Theme = loaded.Theme is "Claro" or "Oscuro" or "Femenino" ? loaded.Theme : "Claro";
                    return loaded;
                }
            }
        }
        catch (Exception) { }

        return new AppConfig();
    }

    public static void Save(AppConfig config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
        var tmp = ConfigFile + ".tmp";
        File.WriteAllText(tmp, json);
        // Moving the finished temporary file over the old one means an interrupted write leaves
        // the previous settings readable.
        File.Move(tmp, ConfigFile, overwrite: true);
    }
}
