/*
 * Installs a real executable as game/csgo.exe under a fresh GamePath and drives GameService
 * through a launch and a kill, then through a failed start. InstallAsGame copies the program and
 * sets the user read, write and execute bits with File.SetUnixFileMode, so these tests need a Unix
 * host. The status and running lists are locked because SpinUntil reads _running while the event
 * handlers may still be adding to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PrivaRa.Tests;

public class GameTests
{
    private readonly GameService _service = new();
    private readonly List<string> _statuses = new();
    private readonly List<bool> _running = new();
    /// <summary>
    /// Each test gets its own new, empty folder, so nothing is installed until InstallAsGame runs.
    /// </summary>
    private readonly Config _config = new() { GamePath = GameLayout.NewGamePath() };

    public GameTests()
    {
        _service.GameStatusChanged += status => { lock (_statuses) _statuses.Add(status); };
        _service.GameRunningChanged += running => { lock (_running) _running.Add(running); };
    }

    private string GameFolder => Path.Combine(_config.GamePath, "game");

    private void InstallAsGame(string program)
    {
        Directory.CreateDirectory(GameFolder);
        var exe = Path.Combine(GameFolder, "csgo.exe");
        // File.Copy does not overwrite an existing file, so each test installs at most once per
        // GamePath.
        File.Copy(program, exe);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    [Fact]
    public async Task The_game_starts_with_the_launch_options_in_its_folder_and_can_be_killed()
    {
        // According to the assertions below, game.sh writes its working directory as the first
        // line of launch.txt and then one argument per line.
        InstallAsGame(Path.Combine(AppContext.BaseDirectory, "game.sh"));

        await _service.LaunchGame(_config);

        Assert.Contains("Игра запущена успешно", _statuses);
        Assert.True(_service.IsGameRunning());
        var launch = File.ReadAllLines(Path.Combine(GameFolder, "launch.txt"));
        Assert.Equal(GameFolder, launch[0]);
        // The launch options, split on spaces, must arrive as separate arguments in the same
        // order.
        Assert.Equal(_config.LaunchOptions.Split(' '), launch.Skip(1));

        _service.KillGame();
        // Waits up to 10 seconds for the exit event. SpinUntil returns false on timeout, and the
        // next assertion then fails.
        SpinWait.SpinUntil(() => { lock (_running) return _running[^1] == false; }, TimeSpan.FromSeconds(10));
        Assert.Equal(new[] { true, false }, _running);
    }

    [Fact]
    public async Task A_game_that_cannot_start_or_ends_at_once_is_an_error()
    {
        // No executable is installed yet, so the launch must throw FileNotFoundException and set a
        // launch-error status.
        await Assert.ThrowsAsync<FileNotFoundException>(() => _service.LaunchGame(_config));
        Assert.StartsWith("Ошибка запуска", _statuses[^1]);

        // /bin/true exits at once. ThrowsAsync matches the exact type, so the service must throw a
        // plain Exception with this message and report the game as not running.
        InstallAsGame("/bin/true");
        var endsAtOnce = await Assert.ThrowsAsync<Exception>(() => _service.LaunchGame(_config));
        Assert.Equal("Процесс игры завершился сразу после запуска", endsAtOnce.Message);
        Assert.False(_running[^1]);
    }
}
