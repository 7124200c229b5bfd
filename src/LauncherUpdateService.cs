/*
 * Keeps the launcher current by fetching a JSON description of the latest release and comparing
 * its version with the one recorded in version.dat beside the executable. On request it downloads
 * the release ZIP, unpacks it to a temp folder, and hands the copying to a batch script that runs
 * after the launcher exits. The recorded version is loaded once in the constructor, written back
 * by UpdateCurrentVersion, and moved to the new release as soon as the script has started.
 * Progress, status text and a final success flag go out through events, and failures become events
 * with null or false results rather than exceptions.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.IO.Compression;

namespace PrivaRa;

public class LauncherUpdateService
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Created anew for each DownloadAndInstallUpdate call; only the download receives its token,
    /// so cancelling has no effect once extraction or the script has started.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;
    
    public event Action<long, long> ProgressChanged;
    public event Action<string> StatusChanged;
    public event Action<bool> UpdateCompleted;
    
    // URL для проверки обновлений
    private readonly string _updateJsonUrl = "https://updates.example/launcher/update.json";
    
    // Текущая версия лаунчера - загружается из файла
    private string _currentVersion = "1.0.0";
    
    public LauncherUpdateService(string updateJsonUrl = null)
    {
        // A null argument keeps the built-in address, because the field initializer runs before
        // this constructor body.
        _updateJsonUrl = updateJsonUrl ?? _updateJsonUrl;
        _httpClient = new HttpClient();
        _httpClient.Timeout = TimeSpan.FromMinutes(10);
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "BELBETO-Launcher");
        // Runs last, so _currentVersion holds the value from version.dat, or the assembly version,
        // before any check can use it.
        LoadCurrentVersion();
    }
    
    public async Task<LauncherUpdateInfo> CheckForLauncherUpdate()
    {
        try
        {
            StatusChanged?.Invoke("Проверка обновлений лаунчера...");
            
            // GetStringAsync throws on a non-success status, and the catch below turns that into a
            // status message and null.
            var response = await _httpClient.GetStringAsync(_updateJsonUrl);
            var updateInfo = JsonSerializer.Deserialize<LauncherUpdateInfo>(response);
            
            if (updateInfo != null)
            {
                Console.WriteLine($"Проверка версий: текущая {_currentVersion}, серверная {updateInfo.Version}");
                // Only a strictly greater server version counts; an equal version reports the
                // launcher as up to date.
                if (IsNewerVersion(updateInfo.Version, _currentVersion))
                {
                    StatusChanged?.Invoke($"Найдено обновление: v{updateInfo.Version} (текущая: v{_currentVersion})");
                    return updateInfo;
                }
                else
                {
                    StatusChanged?.Invoke($"Лаунчер обновлен до последней версии v{_currentVersion}");
                }
            }
            
            // Null means no update, whether the server version was older or equal or its JSON was
            // the literal null.
            return null;
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"Ошибка проверки обновлений: {ex.Message}");
            return null;
        }
    }
    
    public string GetCurrentVersion()
    {
        return _currentVersion;
    }
    
    public void UpdateCurrentVersion(string newVersion)
    {
        _currentVersion = newVersion;
        SaveCurrentVersion();
        StatusChanged?.Invoke($"Версия лаунчера обновлена до v{_currentVersion}");
    }
    
    private void LoadCurrentVersion()
    {
        try
        {
            var versionPath = Path.Combine(AppContext.BaseDirectory, "version.dat");
            Console.WriteLine($"Пытаемся загрузить версию из: {versionPath}");
            Console.WriteLine($"Файл существует: {File.Exists(versionPath)}");
            
            if (File.Exists(versionPath))
            {
                // Trim drops a trailing newline, such as the one the batch script's echo writes.
                _currentVersion = File.ReadAllText(versionPath).Trim();
                Console.WriteLine($"Загружена версия лаунчера: {_currentVersion}");
            }
            else
            {
                // Если файла нет, используем версию из сборки
                _currentVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
                // Writing the assembly version here makes later starts read the file instead;
                // Version.ToString gives every defined component, such as 1.0.0.0.
                SaveCurrentVersion(); // Сохраняем начальную версию
                Console.WriteLine($"Установлена начальная версия: {_currentVersion}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Ошибка загрузки версии: {ex.Message}");
            // A read failure falls back to 1.0.0 without writing the file.
            _currentVersion = "1.0.0";
        }
    }
    
    private void SaveCurrentVersion()
    {
        try
        {
            var versionPath = Path.Combine(AppContext.BaseDirectory, "version.dat");
            File.WriteAllText(versionPath, _currentVersion);
            Console.WriteLine($"Сохранена версия лаунчера: {_currentVersion} в {versionPath}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Ошибка сохранения версии: {ex.Message}");
        }
    }
    
    public async Task<bool> DownloadAndInstallUpdate(LauncherUpdateInfo updateInfo)
    {
        _cancellationTokenSource = new CancellationTokenSource();
        
        try
        {
            StatusChanged?.Invoke("Загрузка обновления лаунчера...");
            
            var tempPath = Path.GetTempPath();
            // GetFileName strips any directories from the name the server supplies, so the archive
            // lands directly in the temp folder.
            var zipFilePath = Path.Combine(tempPath, Path.GetFileName(updateInfo.FileName));
            
            bool success;
            try
            {
                // Загружаем архив
                await DownloadFile(updateInfo.DownloadUrl, zipFilePath, _cancellationTokenSource.Token);
                
                StatusChanged?.Invoke("Установка обновления...");
                
                // Устанавливаем обновление
                success = await InstallUpdate(zipFilePath, updateInfo);
            }
            finally
            {
                // Архив не остается во временной папке и после отмены или ошибки
                File.Delete(zipFilePath);
            }
            
            // True here means only that the script was started; the files are copied later by
            // another process.
            UpdateCompleted?.Invoke(success);
            return success;
        }
        catch (OperationCanceledException)
        {
            StatusChanged?.Invoke("Обновление отменено");
            UpdateCompleted?.Invoke(false);
            return false;
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"Ошибка обновления: {ex.Message}");
            UpdateCompleted?.Invoke(false);
            return false;
        }
    }
    
    private async Task DownloadFile(string url, string filePath, CancellationToken cancellationToken)
    {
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
            
            // Without a Content-Length, no progress is reported at all.
            if (totalBytes > 0)
            {
                ProgressChanged?.Invoke(downloadedBytes, totalBytes);
            }
        }
    }
    
    private async Task<bool> InstallUpdate(string zipFilePath, LauncherUpdateInfo updateInfo)
    {
        try
        {
            // Получаем текущий путь EXE файла
            var currentExePath = Process.GetCurrentProcess().MainModule?.FileName ?? Assembly.GetExecutingAssembly().Location;
            var currentDirectory = Path.GetDirectoryName(currentExePath) ?? AppContext.BaseDirectory;
            var currentExeName = Path.GetFileName(currentExePath);
            
            Console.WriteLine($"Текущий EXE: {currentExePath}");
            Console.WriteLine($"Текущая директория: {currentDirectory}");
            
            // Создаем временную папку для распаковки
            var tempExtractDir = Path.Combine(Path.GetTempPath(), "PrivaRaUpdate");
            // The folder name is fixed, so any leftover from an earlier update is removed to keep
            // stale files from being copied along.
            if (Directory.Exists(tempExtractDir))
            {
                Directory.Delete(tempExtractDir, true);
            }
            Directory.CreateDirectory(tempExtractDir);
            
            // Распаковываем архив во временную папку
            StatusChanged?.Invoke("Распаковка обновления во временную папку...");
            // Extraction runs on a pool thread, and each entry path goes through PathInsideFolder,
            // which throws for an entry that would land outside the temp folder.
            await Task.Run(() =>
            {
                using var archive = ZipFile.OpenRead(zipFilePath);
                foreach (var entry in archive.Entries)
                {
                    // Folders are created only as parents of extracted files, so empty directories
                    // in the archive are not reproduced.
                    if (string.IsNullOrEmpty(entry.Name))
                        continue; // Пропускаем папки
                        
                    var filePath = DownloadService.PathInsideFolder(tempExtractDir, entry.FullName);
                    var fileDir = Path.GetDirectoryName(filePath);
                    
                    if (!string.IsNullOrEmpty(fileDir) && !Directory.Exists(fileDir))
                    {
                        Directory.CreateDirectory(fileDir);
                    }
                    
                    entry.ExtractToFile(filePath, true);
                }
            });
            
            // Удаляем архив
            File.Delete(zipFilePath);
            
            StatusChanged?.Invoke("Подготовка скрипта обновления...");
            
            // Создаем bat файл для обновления
            var batPath = Path.Combine(currentDirectory, "update_launcher.bat");
            // The script waits three seconds for the launcher to exit, copies the extracted tree
            // over the launcher folder with xcopy, and retries once after two seconds. If the copy
            // still fails, it rewrites version.dat with the version held at this moment, which is
            // the old one, undoing the new version recorded below. It then removes the temp
            // folder, restarts the launcher by its original path, and deletes itself. Doubled
            // quotes are the verbatim-string escape for a single quote.
            var batContent = $@"@echo off
chcp 65001 >nul
echo ===============================================
echo          BELBETO LAUNCHER UPDATE
echo ===============================================
echo.

echo Waiting for launcher to close...
timeout /t 3 /nobreak >nul

echo Updating launcher files...

REM Копируем все файлы кроме тех, что в использовании
xcopy /Y /E /I /R ""{tempExtractDir}\*"" ""{currentDirectory}\""

if %errorlevel% neq 0 (
    echo Some files are in use, will retry...
    timeout /t 2 /nobreak >nul
    xcopy /Y /E /I /R ""{tempExtractDir}\*"" ""{currentDirectory}\""
)

if %errorlevel% neq 0 (
    echo Update failed, keeping version {_currentVersion}
    >""{Path.Combine(AppContext.BaseDirectory, "version.dat")}"" echo {_currentVersion}
)

echo Cleaning temporary files...
rmdir /S /Q ""{tempExtractDir}"" >nul 2>&1

echo Starting updated launcher...
if exist ""{Path.Combine(currentDirectory, currentExeName)}"" (
    start """" ""{Path.Combine(currentDirectory, currentExeName)}""
) else (
    echo ERROR: Launcher executable not found!
    pause
)

echo Deleting update script...
timeout /t 1 /nobreak >nul
del ""%~f0""

exit";
            
            // On .NET Core and later, Encoding.Default is UTF-8, matching the 65001 code page the
            // script switches to on its first line.
            File.WriteAllText(batPath, batContent, System.Text.Encoding.Default);
            
            // Запускаем обновление
            var process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = batPath,
                    WorkingDirectory = currentDirectory,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Normal // Показываем окно для диагностики
                }
            };
            
            // Shell execution opens the .bat through its file association, so the script runs as
            // its own process and outlives the launcher's shutdown.
            process.Start();
            
            // Обновляем версию в портабельном файле, когда скрипт обновления уже запущен
            UpdateCurrentVersion(updateInfo.Version);
            
            // Закрываем лаунчер
            Application.Current.Shutdown();
            
            return true;
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke($"Ошибка установки: {ex.Message}");
            Console.WriteLine($"Ошибка InstallUpdate: {ex}");
            return false;
        }
    }
    
    private bool IsNewerVersion(string newVersion, string currentVersion)
    {
        try
        {
            // For example, 1.10.0 compares numerically as newer than 1.9.0. A string such as v1.2
            // that Version cannot parse falls to ordinal comparison, where "1.10" sorts before
            // "1.9". A null server version throws here and then compares below any string, so it
            // is never newer.
            var newVer = new Version(newVersion);
            var currentVer = new Version(currentVersion);
            var result = newVer > currentVer;
            Console.WriteLine($"Сравнение версий: {newVer} > {currentVer} = {result}");
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Ошибка сравнения версий: {ex.Message}");
            // Если не удается сравнить как версии, сравниваем строки
            var result = string.Compare(newVersion, currentVersion, StringComparison.Ordinal) > 0;
            Console.WriteLine($"Сравнение строк: {newVersion} > {currentVersion} = {result}");
            return result;
        }
    }
    
    public void CancelUpdate()
    {
        _cancellationTokenSource?.Cancel();
    }
}
