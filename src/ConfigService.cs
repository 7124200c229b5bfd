/*
 * Reads and writes the launcher Config as a JSON file whose location is chosen once in the
 * constructor. When a portable.config marker file sits beside the executable, the file goes there;
 * otherwise it goes in a subfolder of the user's roaming application data, which is created up
 * front. Loading and saving never throw: errors are written to the console, and loading falls back
 * to a new Config with its defaults.
 */
using System;
using System.IO;
using System.Text.Json;

namespace PrivaRa;

public class ConfigService
{
    private readonly string _configPath;
    private readonly bool _isPortable;
    
    public ConfigService()
    {
        // Определяем, запущены ли мы в portable режиме
        var portableMarker = Path.Combine(AppContext.BaseDirectory, "portable.config");
        // Only the marker's presence counts; its contents are never read.
        _isPortable = File.Exists(portableMarker);
        
        if (_isPortable)
        {
            // Portable mode - конфиг рядом с exe
            _configPath = Path.Combine(AppContext.BaseDirectory, "config.json");
        }
        else
        {
            // Installed mode - конфиг в AppData
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var configDir = Path.Combine(appDataPath, "PrivaRa");
            Directory.CreateDirectory(configDir);
            _configPath = Path.Combine(configDir, "config.json");
        }
    }
    
    public Config LoadConfig()
    {
        try
        {
            if (File.Exists(_configPath))
            {
                var json = File.ReadAllText(_configPath);
                // A JSON literal null deserializes to null and also falls back to defaults, while
                // a missing file skips this block and reaches the same fallback below.
                return JsonSerializer.Deserialize<Config>(json) ?? CreateDefaultConfig();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Ошибка загрузки конфигурации: {ex.Message}");
        }
        
        return CreateDefaultConfig();
    }
    
    public void SaveConfig(Config config)
    {
        try
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(config, options);
            File.WriteAllText(_configPath, json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Ошибка сохранения конфигурации: {ex.Message}");
        }
    }
    
    private Config CreateDefaultConfig()
    {
        // Возвращаем чистый конфиг без автоматических путей
        return new Config();
    }
}
