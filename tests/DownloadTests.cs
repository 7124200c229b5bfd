/*
 * Runs DownloadService against a local HTTP server and records its StatusChanged and
 * DownloadCompleted events into lists, so each test can check the last status through [^1] and the
 * exact run of completion flags. There are three outcomes: a served zip ends as an installed game,
 * a 404 ends in a download error, and a cancel during the transfer ends the download. xUnit builds
 * a new instance for each test, so every test gets its own service and empty lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace PrivaRa.Tests;

public class DownloadTests
{
    private readonly DownloadService _service = new();
    private readonly List<string> _statuses = new();
    private readonly List<bool> _completed = new();

    public DownloadTests()
    {
        _service.StatusChanged += _statuses.Add;
        _service.DownloadCompleted += _completed.Add;
    }

    /// <summary>
    /// A fresh GUID in FileName keeps one test's archive apart from another's. The cancel test
    /// looks for exactly this name in the temp folder.
    /// </summary>
    private static DownloadInfo From(LoopbackServer server) => new()
    {
        DownloadUrl = server.Url + "game.zip",
        FileName = $"privara-test-{Guid.NewGuid():N}.zip"
    };

    [Fact]
    public async Task The_downloaded_archive_is_unpacked_into_an_installed_game()
    {
        using var server = new LoopbackServer(context => LoopbackServer.Send(context, GameLayout.Zip()));
        var extracted = (0, 0);
        // Only the last report is kept. GameLayout.Zip has three entries, counting the game/csco/
        // directory entry, so a full extraction ends at (3, 3).
        _service.ExtractionProgressChanged += (processed, total) => extracted = (processed, total);
        var gamePath = GameLayout.NewGamePath();

        await _service.DownloadGameFiles(gamePath, From(server));

        Assert.True(new InstallationService().CheckInstallation(gamePath).IsInstalled);
        // Exactly one completion event is expected, and it must be a success.
        Assert.Equal(new[] { true }, _completed);
        Assert.Equal((3, 3), extracted);
        Assert.Equal("Установка завершена успешно", _statuses[^1]);
    }

    [Fact]
    public async Task A_missing_archive_ends_in_a_download_error()
    {
        // The server answers every request with 404 and no body.
        using var server = new LoopbackServer(LoopbackServer.NotFound);

        await _service.DownloadGameFiles(GameLayout.NewGamePath(), From(server));

        Assert.Equal(new[] { false }, _completed);
        Assert.StartsWith("Ошибка загрузки", _statuses[^1]);
    }

    [Fact]
    public async Task Cancelling_while_the_server_sends_ends_the_download()
    {
        using var server = new LoopbackServer(async context =>
        {
            // The header promises 10,000,000 bytes, but only 8192 are sent before a 30-second
            // stall. The download cannot finish by itself, so the test ends quickly only if
            // cancelling works.
            context.Response.ContentLength64 = 10_000_000;
            await context.Response.OutputStream.WriteAsync(new byte[8192]);
            await context.Response.OutputStream.FlushAsync();
            await Task.Delay(TimeSpan.FromSeconds(30));
        });
        // Cancels on the first progress report, which comes while the server is stalled.
        _service.ProgressChanged += (downloaded, total) => _service.CancelDownload();
        var info = From(server);

        await _service.DownloadGameFiles(GameLayout.NewGamePath(), info);

        Assert.Equal(new[] { false }, _completed);
        Assert.Equal("Загрузка отменена", _statuses[^1]);
        // No partial archive may stay behind at the temp path under the download's file name.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), info.FileName)));
    }
}
