/*
 * Decides from the file system whether the game is present and how much space it takes, looking in
 * both cases under the game subfolder of a base path. CheckInstallation never throws. It returns
 * an InstallationStatus whose MissingFiles holds either the missing items, a single message for an
 * absent folder, or a single error message, and it writes a diagnostic listing to the console
 * along the way. CalculateInstallationSize returns 0 when the folder is absent or cannot be read.
 */
using System;
using System.IO;
using System.Linq;

namespace PrivaRa;

public class InstallationService
{
    public InstallationStatus CheckInstallation(string gamePath)
    {
        // Starts as not installed, so the early return and the catch path both report false.
        var status = new InstallationStatus
        {
            GamePath = gamePath,
            IsInstalled = false,
            MissingFiles = Array.Empty<string>()
        };
        
        try
        {
            Console.WriteLine($"\n=== ПРОВЕРКА УСТАНОВКИ ===");
            Console.WriteLine($"Базовый путь: {gamePath}");
            
            // game папка прямо в корне
            var actualGamePath = Path.Combine(gamePath, "game");
            Console.WriteLine($"Фактический путь к игре: {actualGamePath}");
            Console.WriteLine($"Фактический путь существует: {Directory.Exists(actualGamePath)}");
            
            if (!Directory.Exists(actualGamePath))
            {
                status.MissingFiles = new[] { $"Папка игры не найдена: {actualGamePath}" };
                return status;
            }
            
            // Проверяем сразу в папке game
            var csgoExe = Path.Combine(actualGamePath, "csgo.exe");
            var cscoFolder = Path.Combine(actualGamePath, "csco");
            // gameinfo.txt is checked and logged, but the installed decision below uses only the
            // executable and the csco folder.
            var gameInfoFile = Path.Combine(actualGamePath, "csco", "csgo", "gameinfo.txt");
            
            var csgoExeExists = File.Exists(csgoExe);
            var cscoFolderExists = Directory.Exists(cscoFolder);
            var gameInfoExists = File.Exists(gameInfoFile);
            
            Console.WriteLine($"Проверка файлов в: {actualGamePath}");
            Console.WriteLine($"csgo.exe: {csgoExeExists} ({csgoExe})");
            Console.WriteLine($"Папка csco: {cscoFolderExists} ({cscoFolder})");
            Console.WriteLine($"gameinfo.txt: {gameInfoExists} ({gameInfoFile})");
            
            // Также проверим что находится внутри game
            try
            {
                // Take(10) limits only the logged names; GetFiles still enumerates the whole top
                // level first.
                var gameFiles = Directory.GetFiles(actualGamePath, "*", SearchOption.TopDirectoryOnly).Take(10);
                Console.WriteLine($"Файлы в game/: {string.Join(", ", gameFiles.Select(f => Path.GetFileName(f)))}");
                
                var gameDirs = Directory.GetDirectories(actualGamePath, "*", SearchOption.TopDirectoryOnly);
                Console.WriteLine($"Папки в game/: {string.Join(", ", gameDirs.Select(d => Path.GetFileName(d)))}");
            }
            catch (Exception ex)
            {
                // A listing failure is only logged, because the existence checks it would describe
                // have already run.
                Console.WriteLine($"Ошибка при чтении директории: {ex.Message}");
            }
            
            // Упрощенная проверка установки - основные критические файлы
            if (csgoExeExists && cscoFolderExists)
            {
                status.IsInstalled = true;
                status.MissingFiles = Array.Empty<string>();
                Console.WriteLine("✅ Игра установлена корректно");
            }
            else
            {
                // If the executable is present but the csco folder is not, the result is
                // IsInstalled false with MissingFiles ["Папка csco"].
                var missingFiles = new System.Collections.Generic.List<string>();
                if (!csgoExeExists) missingFiles.Add("csgo.exe");
                if (!cscoFolderExists) missingFiles.Add("Папка csco");
                
                status.IsInstalled = false;
                status.MissingFiles = missingFiles.ToArray();
                Console.WriteLine($"❌ Отсутствуют: {string.Join(", ", missingFiles)}");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Ошибка проверки установки: {ex.Message}");
            status.MissingFiles = new[] { $"Ошибка проверки: {ex.Message}" };
        }
        
        return status;
    }
    
    public long CalculateInstallationSize(string gamePath)
    {
        var actualGamePath = Path.Combine(gamePath, "game");
        
        if (!Directory.Exists(actualGamePath))
            return 0;
            
        try
        {
            var dirInfo = new DirectoryInfo(actualGamePath);
            // Sums the size of every file at any depth; an exception from any subfolder makes the
            // whole call return 0 through the catch.
            return dirInfo.GetFiles("*", SearchOption.AllDirectories)
                         .Sum(file => file.Length);
        }
        catch
        {
            return 0;
        }
    }
}
