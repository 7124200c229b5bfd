/*
 * Installs the game by streaming a ZIP archive into the system temp folder, extracting it entry by
 * entry into the game folder, and deleting the archive whether or not those steps succeeded. The
 * UI follows along through events: byte counts and status text during download, entry counts
 * during extraction, and one DownloadCompleted with true or false at the end. DownloadGameFiles is
 * the entry point and turns every failure into events rather than exceptions; it creates a fresh
 * cancellation source on each call, which CancelDownload signals.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;

namespace PrivaRa;

public class DownloadService
{
    private readonly HttpClient _httpClient;
    private readonly InstallationService _installationService;
    /// <summary>
    /// Replaced on each DownloadGameFiles call, so CancelDownload reaches only the most recent run
    /// and does nothing before the first one.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;
    
    /// <summary>
    /// The arguments are the bytes received so far and the Content-Length; the total is 0 when the
    /// server sends no length.
    /// </summary>
    public event Action<long, long> ProgressChanged;
    public event Action<string> StatusChanged;
    public event Action<bool> DownloadCompleted;
    public event Action<int, int> ExtractionProgressChanged;
    
    public DownloadService()
    {
        _httpClient = new HttpClient();
        _httpClient.Timeout = TimeSpan.FromMinutes(60); // Увеличиваем таймаут для больших файлов
        _installationService = new InstallationService();
    }
    
    public async Task DownloadGameFiles(string gamePath, DownloadInfo downloadInfo)
    {
        _cancellationTokenSource = new CancellationTokenSource();
        
        try
        {
            StatusChanged?.Invoke("Начало загрузки игры...");
            
            // Создаем папку Game если её нет
            Directory.CreateDirectory(gamePath);
            
            // Загружаем ZIP архив
            var tempPath = Path.GetTempPath();
            // The archive is named after DownloadInfo.FileName inside the temp folder, so
            // FileMode.Create overwrites a file of that name left there.
            var zipFilePath = Path.Combine(tempPath, downloadInfo.FileName);
            
            try
            {
                await DownloadGameArchive(downloadInfo.DownloadUrl, zipFilePath, _cancellationTokenSource.Token);
                
                StatusChanged?.Invoke("Загрузка завершена, начинается распаковка...");
                
                // Распаковываем архив
                await ExtractGameArchiveWithProgress(zipFilePath, gamePath, _cancellationTokenSource.Token);
            }
            finally
            {
                // Удаляем временный файл, также после отмены или ошибки
                File.Delete(zipFilePath);
            }
            
            StatusChanged?.Invoke("Завершение установки...");
            
            // Добавляем небольшую задержку для корректного обновления UI
            await Task.Delay(2000);
            
            DownloadCompleted?.Invoke(true);
            StatusChanged?.Invoke("Установка завершена успешно");
        }
        catch (OperationCanceledException)
        {
            // Cancellation arrives here from the read and write calls or from the check between
            // entries, because extraction rethrows it unwrapped.
            DownloadCompleted?.Invoke(false);
            StatusChanged?.Invoke("Загрузка отменена");
        }
        catch (Exception ex)
        {
            // Any other failure is reported by its message, including an extraction error wrapped
            // with its prefix, and the method itself completes normally.
            DownloadCompleted?.Invoke(false);
            StatusChanged?.Invoke($"Ошибка загрузки: {ex.Message}");
        }
    }
    
    private async Task DownloadGameArchive(string url, string filePath, CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed in 8
        // KB chunks instead of being buffered in memory.
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        
        var totalBytes = response.Content.Headers.ContentLength ?? 0;
        var downloadedBytes = 0L;
        
        using var contentStream = await response.Content.ReadAsStreamAsync();
        using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
        
        var buffer = new byte[8192];
        int bytesRead;
        
        while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
        {
            await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
            downloadedBytes += bytesRead;
            
            // Обновляем информацию о прогрессе
            ProgressChanged?.Invoke(downloadedBytes, totalBytes);
            StatusChanged?.Invoke($"Загрузка: {FormatBytes(downloadedBytes)} / {FormatBytes(totalBytes)} ({(double)downloadedBytes / totalBytes * 100.0:F1}%)");
        }
    }
    
    private async Task ExtractGameArchiveWithProgress(string zipFilePath, string extractPath, CancellationToken cancellationToken)
    {
        try
        {
            StatusChanged?.Invoke("Подготовка к распаковке...");
            
            // Entries come from the archive's directory, so their count is known before anything
            // is written and progress can be a fraction.
            using var archive = ZipFile.OpenRead(zipFilePath);
            var totalEntries = archive.Entries.Count;
            var processedEntries = 0;
            
            StatusChanged?.Invoke($"Найдено файлов для распаковки: {totalEntries}");
            
            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                
                // An entry whose Name, the part after the last slash, is empty is a directory
                // record such as "maps/".
                if (string.IsNullOrEmpty(entry.Name))
                {
                    // Это папка
                    var dirPath = PathInsideFolder(extractPath, entry.FullName);
                    Directory.CreateDirectory(dirPath);
                }
                else
                {
                    // Это файл
                    var filePath = PathInsideFolder(extractPath, entry.FullName);
                    var fileDir = Path.GetDirectoryName(filePath);
                    
                    if (!Directory.Exists(fileDir))
                    {
                        Directory.CreateDirectory(fileDir);
                    }
                    
                    entry.ExtractToFile(filePath, true);
                }
                
                processedEntries++;
                
                // Обновляем прогресс каждые 10 файлов или для больших архивов
                if (processedEntries % 10 == 0 || totalEntries < 100)
                {
                    var progress = (double)processedEntries / totalEntries * 100;
                    StatusChanged?.Invoke($"Распаковка: {processedEntries}/{totalEntries} файлов ({progress:F1}%)");
                    ExtractionProgressChanged?.Invoke(processedEntries, totalEntries);
                    
                    // Даем UI время обновиться
                    await Task.Delay(1);
                }
            }
            
            StatusChanged?.Invoke($"Распаковка завершена: {processedEntries} файлов");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The original exception is kept as InnerException, and the when filter lets
            // cancellation pass through untouched.
            throw new Exception($"Ошибка распаковки: {ex.Message}", ex);
        }
    }
    
    // Путь записи архива внутри папки распаковки; запись, выходящая за её пределы, - ошибка
    internal static string PathInsideFolder(string folder, string entryName)
    {
        // The separator appended to the trimmed root stops a sibling folder such as Game2 from
        // matching the prefix Game. With folder Game, the entry ../x.txt resolves outside Game\
        // and throws, while a/../b.txt resolves to Game\b.txt and passes.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(root, entryName));
        if (!path.StartsWith(root, StringComparison.Ordinal))
        {
            throw new IOException($"Файл архива выходит за пределы папки распаковки: {entryName}");
        }
        return path;
    }
    
    public void CancelDownload()
    {
        _cancellationTokenSource?.Cancel();
    }
    
    private string FormatBytes(long bytes)
    {
        string[] suffix = { "B", "KB", "MB", "GB" };
        int i = 0;
        decimal dBytes = bytes;
        
        // Divides by 1024 while the rounded quotient is at least 1. For example, 1536 bytes gives
        // 1.5 KB, and 600 bytes rounds 0.59 up to 1 and prints 0.6 KB. For 512 bytes the quotient
        // 0.5 rounds to even (0), so it stays 512.0 B.
        while (Math.Round(dBytes / 1024) >= 1)
        {
            dBytes /= 1024;
            i++;
        }
        
        return $"{dBytes:n1} {suffix[i]}";
    }
}
