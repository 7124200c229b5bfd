/*
 * Plain data holders passed between the services: launcher settings that ConfigService stores as
 * JSON, the outcome of an installation check, where the game archive comes from, and what the
 * update server describes about a launcher release. Every property has an initializer, so a new
 * instance, or one deserialized from JSON that lacks a field, carries these defaults.
 */
using System;

namespace PrivaRa;

public class Config
{
    public string GamePath { get; set; } = "Game";
    public string LaunchOptions { get; set; } = "-game csco/csgo -steam -language russian -maxdownloadfilesizemb 200";
    public bool AutoUpdate { get; set; } = true;
    public bool CloseOnLaunch { get; set; } = true;
    /// <summary>
    /// Evaluated for each instance at construction, so a default config points to the folder the
    /// running launcher was loaded from.
    /// </summary>
    public string LauncherDirectory { get; set; } = AppContext.BaseDirectory;
}

public class InstallationStatus
{
    public bool IsInstalled { get; set; }
    public string GamePath { get; set; } = string.Empty;
    public string[] MissingFiles { get; set; } = Array.Empty<string>();
}

public class DownloadInfo
{
    public string DownloadUrl { get; set; } = "https://yoursite.com/game/belbeto-game.zip";
    public string FileName { get; set; } = "belbeto-game.zip";
    public long FileSize { get; set; } = 15728640000L; // 15GB
    public string Checksum { get; set; } = string.Empty;
}

public class LauncherUpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Changelog { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public bool IsCritical { get; set; }
}
