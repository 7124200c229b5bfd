using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PrivaRa.Tests;

/// <summary>
/// Stand-in for the game's download server and the launcher's update server: an HttpListener
/// on 127.0.0.1 that hands every request to the test's own handler.
/// </summary>
sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Url { get; }

    public LoopbackServer(Func<HttpListenerContext, Task> handle)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    try { await handle(context); context.Response.Close(); }
                    catch (Exception) { } // the client went away, as a cancelled download does
                });
            }
        });
    }

    public static async Task Send(HttpListenerContext context, byte[] body)
    {
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
    }

    public static Task NotFound(HttpListenerContext context)
    {
        context.Response.StatusCode = 404;
        return Task.CompletedTask;
    }

    public void Dispose() => _listener.Close();
}

static class GameLayout
{
    /// <summary>A new empty folder to serve as the config's GamePath.</summary>
    public static string NewGamePath()
    {
        var path = Path.Combine(Path.GetTempPath(), "PrivaRa.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A zip of what InstallationService checks: game/csgo.exe and game/csco/.</summary>
    public static byte[] Zip()
    {
        using var stream = new MemoryStream();
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            archive.CreateEntry("game/csco/");
            Write(archive.CreateEntry("game/csgo.exe"), "exe");
            Write(archive.CreateEntry("game/csco/csgo/gameinfo.txt"), "GameInfo");
        }
        return stream.ToArray();
    }

    private static void Write(ZipArchiveEntry entry, string text)
    {
        using var writer = new StreamWriter(entry.Open());
        writer.Write(text);
    }
}
