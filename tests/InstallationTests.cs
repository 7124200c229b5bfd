/*
 * Builds game folder layouts by hand under fresh temp paths and checks them with
 * InstallationService. A layout counts as installed when it has game/csgo.exe and a game/csco
 * folder. Each layout that lacks one part must list only that part as missing. The installation
 * size is the sum of the file bytes under the game folder.
 */
using System.IO;
using Xunit;

namespace PrivaRa.Tests;

public class InstallationTests
{
    private readonly InstallationService _service = new();

    [Fact]
    public void A_full_layout_is_installed_and_its_size_is_the_bytes_of_its_files()
    {
        var gamePath = GameLayout.NewGamePath();
        Directory.CreateDirectory(Path.Combine(gamePath, "game", "csco", "csgo"));
        // The two files give 300 + 45 = 345 bytes. The folders add nothing to the size.
        File.WriteAllBytes(Path.Combine(gamePath, "game", "csgo.exe"), new byte[300]);
        File.WriteAllBytes(Path.Combine(gamePath, "game", "csco", "csgo", "gameinfo.txt"), new byte[45]);

        var status = _service.CheckInstallation(gamePath);

        Assert.True(status.IsInstalled);
        Assert.Empty(status.MissingFiles);
        Assert.Equal(345, _service.CalculateInstallationSize(gamePath));
    }

    [Fact]
    public void What_is_missing_is_listed()
    {
        // Each of these three paths lacks one thing: the csco folder, the executable, or the whole
        // game folder.
        var noContent = GameLayout.NewGamePath();
        Directory.CreateDirectory(Path.Combine(noContent, "game"));
        File.WriteAllText(Path.Combine(noContent, "game", "csgo.exe"), "exe");
        var noExecutable = GameLayout.NewGamePath();
        Directory.CreateDirectory(Path.Combine(noExecutable, "game", "csco"));
        var noGameFolder = GameLayout.NewGamePath();

        var status = _service.CheckInstallation(noContent);
        Assert.False(status.IsInstalled);
        Assert.Equal(new[] { "Папка csco" }, status.MissingFiles);

        status = _service.CheckInstallation(noExecutable);
        Assert.False(status.IsInstalled);
        Assert.Equal(new[] { "csgo.exe" }, status.MissingFiles);

        status = _service.CheckInstallation(noGameFolder);
        Assert.False(status.IsInstalled);
        // With no game folder there is a single message instead of a list of parts, and the size
        // is 0.
        Assert.StartsWith("Папка игры не найдена", Assert.Single(status.MissingFiles));
        Assert.Equal(0, _service.CalculateInstallationSize(noGameFolder));
    }
}
