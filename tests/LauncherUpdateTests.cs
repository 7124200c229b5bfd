/*
 * Points LauncherUpdateService at update.json on a local server and checks three things: whether a
 * server version is offered against the current one, how a missing file or archive is reported,
 * and that the current version survives in version.dat. ServiceFor writes the current version
 * before it subscribes to StatusChanged. Each service is therefore set up from a known version,
 * and _statuses holds only the statuses raised by the check or update itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace PrivaRa.Tests;

// version.dat lives in the test output folder, beside the test's exe; these tests share it.
public class LauncherUpdateTests
{
    private readonly List<string> _statuses = new();

    /// <summary>
    /// Sets the version before subscribing, so any status raised while writing version.dat is not
    /// recorded.
    /// </summary>
    private LauncherUpdateService ServiceFor(LoopbackServer server, string currentVersion)
    {
        var service = new LauncherUpdateService(server.Url + "update.json");
        service.UpdateCurrentVersion(currentVersion);
        service.StatusChanged += _statuses.Add;
        return service;
    }

    /// <summary>
    /// The $$ raw string keeps single braces literal, and only {{version}} is filled in. Every
    /// request gets the same JSON, whatever its path.
    /// </summary>
    private static LoopbackServer ServeUpdate(string version) => new(context => LoopbackServer.Send(context,
        Encoding.UTF8.GetBytes($$"""{ "Version": "{{version}}", "DownloadUrl": "launcher.zip", "FileName": "launcher.zip", "Changelog": "Исправления", "FileSize": 2048, "IsCritical": true }""")));

    [Fact]
    public async Task A_newer_version_on_the_server_is_offered()
    {
        using var server = ServeUpdate("1.3.0");

        // 1.3.0 is newer than 1.2.0, so the full update info is returned and a found-update status
        // is raised.
        var update = await ServiceFor(server, "1.2.0").CheckForLauncherUpdate();

        Assert.NotNull(update);
        Assert.Equal("1.3.0", update.Version);
        Assert.Equal("Исправления", update.Changelog);
        Assert.True(update.IsCritical);
        Assert.StartsWith("Найдено обновление: v1.3.0", _statuses[^1]);
    }

    [Fact]
    public async Task Versions_are_compared_as_numbers_and_as_strings_when_they_are_not()
    {
        // An equal version offers nothing. So does 1.9.0 against a current 1.10.0: as numbers it
        // is older, although as plain strings "1.9.0" sorts after "1.10.0" and would be offered.
        using (var equal = ServeUpdate("1.2.0"))
            Assert.Null(await ServiceFor(equal, "1.2.0").CheckForLauncherUpdate());
        using (var older = ServeUpdate("1.9.0"))
            Assert.Null(await ServiceFor(older, "1.10.0").CheckForLauncherUpdate());
        // As strings "1.10.0-beta" comes before "1.9.0", though as numbers 1.10 is the newer.
        using (var notANumber = ServeUpdate("1.10.0-beta"))
            Assert.Null(await ServiceFor(notANumber, "1.9.0").CheckForLauncherUpdate());
    }

    [Fact]
    public async Task An_update_json_that_is_missing_gives_no_update()
    {
        // The 404 on update.json must give null and an error status, not an exception.
        using var server = new LoopbackServer(LoopbackServer.NotFound);

        Assert.Null(await ServiceFor(server, "1.2.0").CheckForLauncherUpdate());
        Assert.StartsWith("Ошибка проверки обновлений", _statuses[^1]);
    }

    [Fact]
    public void The_current_version_is_kept_in_version_dat()
    {
        // This writes version.dat beside the test binaries, and a second instance must read the
        // same value back.
        new LauncherUpdateService().UpdateCurrentVersion("2.5.1");

        Assert.Equal("2.5.1", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "version.dat")));
        Assert.Equal("2.5.1", new LauncherUpdateService().GetCurrentVersion());
    }

    [Fact]
    public async Task An_update_whose_archive_is_missing_fails()
    {
        using var server = new LoopbackServer(LoopbackServer.NotFound);
        var service = ServiceFor(server, "1.2.0");
        var completed = new List<bool>();
        service.UpdateCompleted += completed.Add;

        // The archive request gets a 404, so the call returns false and raises exactly one
        // UpdateCompleted(false).
        var installed = await service.DownloadAndInstallUpdate(new LauncherUpdateInfo
        {
            Version = "1.3.0",
            DownloadUrl = server.Url + "launcher.zip",
            FileName = $"privara-test-{Guid.NewGuid():N}.zip"
        });

        Assert.False(installed);
        Assert.Equal(new[] { false }, completed);
        Assert.StartsWith("Ошибка обновления", _statuses[^1]);
    }
}
