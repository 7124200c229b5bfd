/*
 * Starts the game executable from the game subfolder of the configured path with the configured
 * launch arguments, and tracks the one process it started. LaunchGame raises status events, waits
 * three seconds, treats an exit within that time as a failure, and rethrows after reporting any
 * error. The process's Exited event later reports the end and disposes the process. IsGameRunning
 * and KillGame read the same _gameProcess field, which is null before a launch and after the exit
 * handler has run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace PrivaRa;

public class GameService
{
    public event Action<string> GameStatusChanged;
    public event Action<bool> GameRunningChanged;
    
    private Process _gameProcess;
    
    public async Task LaunchGame(Config config)
    {
        try
        {
            // game папка теперь прямо в корневой папке
            var actualGamePath = Path.Combine(config.GamePath ?? "Game", "game");
            var gameExePath = Path.Combine(actualGamePath, "csgo.exe");
            
            Console.WriteLine($"Запуск игры из: {gameExePath}");
            Console.WriteLine($"Файл существует: {File.Exists(gameExePath)}");
            
            if (!File.Exists(gameExePath))
            {
                throw new FileNotFoundException($"Исполняемый файл игры не найден: {gameExePath}");
            }
            
            GameStatusChanged?.Invoke("Запуск игры...");
            GameRunningChanged?.Invoke(true);
            
            var processStartInfo = new ProcessStartInfo
            {
                FileName = gameExePath,
                Arguments = config.LaunchOptions ?? string.Empty,
                WorkingDirectory = actualGamePath,
                UseShellExecute = false
            };
            
            _gameProcess = new Process { StartInfo = processStartInfo };
            // Without EnableRaisingEvents the Exited event is not raised, so the running flag
            // would never return to false.
            _gameProcess.EnableRaisingEvents = true;
            _gameProcess.Exited += OnGameProcessExited;
            
            _gameProcess.Start();
            
            // Даем время игре запуститься
            await Task.Delay(3000);
            
            // If the process exits during the delay, OnGameProcessExited may already have set the
            // field to null, hence the null check alongside HasExited.
            if (_gameProcess == null || _gameProcess.HasExited)
            {
                throw new Exception("Процесс игры завершился сразу после запуска");
            }
            
            GameStatusChanged?.Invoke("Игра запущена успешно");
        }
        catch (Exception ex)
        {
            GameStatusChanged?.Invoke($"Ошибка запуска: {ex.Message}");
            GameRunningChanged?.Invoke(false);
            throw;
        }
    }
    
    private void OnGameProcessExited(object sender, EventArgs e)
    {
        GameStatusChanged?.Invoke("Игра завершена");
        GameRunningChanged?.Invoke(false);
        
        // Unsubscribing, disposing and clearing here let a later launch start from a null field.
        if (_gameProcess != null)
        {
            _gameProcess.Exited -= OnGameProcessExited;
            _gameProcess.Dispose();
            _gameProcess = null;
        }
    }
    
    public bool IsGameRunning()
    {
        return _gameProcess != null && !_gameProcess.HasExited;
    }
    
    public void KillGame()
    {
        if (_gameProcess != null && !_gameProcess.HasExited)
        {
            _gameProcess.Kill();
        }
    }
}
