/*
 * Runs the launcher's main window. The constructor builds the services, loads and normalises the
 * config, wires service events, then runs the startup checks in a fixed order and ends by starting
 * a delayed background update check. The game path in _config is the state most methods read;
 * LoadConfig and UpdateGamePathRelativeToLauncher resolve it to an absolute path and store it.
 * Service events come back through handlers that marshal onto the UI thread with Dispatcher.Invoke
 * and switch between the home and download panels. The settings controls write the whole config on
 * every change, and the play, download and close buttons call into the game, download and update
 * services.
 */
using System;
using System.IO;
using System.Windows;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using System.Linq;

namespace PrivaRa
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each service is created once in the constructor and lives as long as the window, so
        /// every event subscription made on it stays attached for that whole time.
        /// </summary>
        private readonly GameService _gameService;
        private readonly ConfigService _configService;
        private readonly DownloadService _downloadService;
        private readonly InstallationService _installationService;
        private readonly LauncherUpdateService _launcherUpdateService;
        /// <summary>
        /// Holds AppContext.BaseDirectory while LoadConfig and LoadBackgroundImage run. The
        /// constructor then replaces it with the folder saved in the config, so
        /// UpdateGamePathRelativeToLauncher can compare the two.
        /// </summary>
        private string _launcherDirectory;
        /// <summary>
        /// Assigned in LoadConfig; null! only silences the nullable warning, so nothing may read
        /// the field before LoadConfig has run.
        /// </summary>
        private Config _config = null!;
        /// <summary>
        /// The navigation handlers and SaveSettings return early while this is false. This stops
        /// them acting on controls that are still being filled during construction.
        /// </summary>
        private bool _isInitialized = false;

        public MainWindow()
        {
            Console.WriteLine("=== ЗАПУСК ЛАУНЧЕРА ===");
            Console.WriteLine($"Текущая директория: {AppContext.BaseDirectory}");

            try
            {
                // Must run first, because every later step reads or writes the named controls.
                InitializeComponent();
                
                // Set before LoadConfig, which resolves an empty, default or relative game path
                // against this folder.
                _launcherDirectory = AppContext.BaseDirectory;
                _gameService = new GameService();
                _configService = new ConfigService();
                _downloadService = new DownloadService();
                _installationService = new InstallationService();
                _launcherUpdateService = new LauncherUpdateService();

                Console.WriteLine($"Версия лаунчера: {_launcherUpdateService.GetCurrentVersion()}");
                
                // LoadConfig fills the settings controls while _isInitialized is still false. Any
                // change handlers that reach SaveSettings therefore return without writing.
                LoadConfig();
                InitializeEvents();
                LoadBackgroundImage();
                UpdateVersionInUI();
                // Set before HomeNav is checked below, so the navigation handlers act from this
                // point on rather than returning early.
                _isInitialized = true;
                
                // _launcherDirectory now takes the folder saved in the config, so this call only
                // does anything when the launcher has moved since then.
                _launcherDirectory = _config.LauncherDirectory;
                UpdateGamePathRelativeToLauncher();
                // Chooses between the home and download panels from what is on disk at the
                // resolved game path.
                CheckGameInstallation();
                
                HomeNav.IsChecked = true;
                // Covers a game that is already running when the launcher opens. It runs after
                // CheckGameInstallation, so its play button state wins.
                CheckGameStatusOnStartup();
                
                // The handler is attached through a named method so PlayButton_Click can detach
                // the same handler before shutting down.
                this.Closing += MainWindow_Closing;
                
                // Запускаем фоновые задачи
                StartBackgroundTasks();
                
                Console.WriteLine("Лаунчер успешно инициализирован");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"КРИТИЧЕСКАЯ ОШИБКА В КОНСТРУКТОРЕ: {ex}");
                MessageBox.Show($"Критическая ошибка инициализации лаунчера: {ex.Message}", "Ошибка", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Nothing is rethrown: the error goes to the console and a message box, and then
                // the application is told to shut down.
                Application.Current.Shutdown();
            }
        }

        private void UpdateVersionInUI()
        {
            try
            {
                // Called at startup and again after a successful launcher update, so the label
                // follows whatever version the update service reports at that time.
                string version = _launcherUpdateService.GetCurrentVersion();
                VersionText.Text = $"Версия: {version}";
                Console.WriteLine($"Версия в интерфейсе обновлена: {version}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка обновления версии в UI: {ex.Message}");
                // A fixed label is shown when the service throws.
                VersionText.Text = "Версия: 1.0.0";
            }
        }

        /// <summary>
        /// Cancellation follows the prompt, so when the user declines and the window stays open,
        /// the download and update go on.
        /// </summary>
        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            Console.WriteLine("=== ЗАКРЫТИЕ ЛАУНЧЕРА ===");
            
            // Only a running game triggers the prompt; otherwise closing goes straight on to the
            // cancellations below.
            if (_gameService.IsGameRunning())
            {
                var result = MessageBox.Show("Игра все еще запущена. Завершить игру?", 
                                            "Подтверждение", 
                                            MessageBoxButton.YesNo, 
                                            MessageBoxImage.Question);
                
                if (result == MessageBoxResult.Yes)
                {
                    // After Yes the game is killed and execution falls through, so the window
                    // still closes and both cancellations still run.
                    _gameService.KillGame();
                }
                else
                {
                    e.Cancel = true;
                    return;
                }
            }
            
            // Отменяем все активные операции
            _downloadService.CancelDownload();
            // Both cancels run on every close that gets past the prompt, whether or not a download
            // or update was started.
            _launcherUpdateService.CancelUpdate();
        }

        private void CheckGameStatusOnStartup()
        {
            if (_gameService.IsGameRunning())
            {
                // Calls the same handler the game service's event uses, so the play button shows
                // the running state without waiting for an event.
                OnGameRunningChanged(true);
            }
        }

        private async void StartBackgroundTasks()
        {
            // This async void method is started from the constructor, which does not wait for it.
            // The catch keeps failures from escaping, because an async void method has no task to
            // carry them. AutoUpdate is read only after the two-second delay, so a settings change
            // made within that time is honoured.
            try
            {
                // Ждем немного перед проверкой обновлений
                await Task.Delay(2000);
                
                // Проверка обновлений лаунчера
                if (_config.AutoUpdate) await CheckLauncherUpdates();
                
                Console.WriteLine("Фоновые задачи завершены");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка в фоновых задачах: {ex.Message}");
            }
        }

        private async Task CheckLauncherUpdates()
        {
            try
            {
                // A null result means there is no newer version. Any exception is only logged, so
                // the user never sees a failed check.
                var updateInfo = await _launcherUpdateService.CheckForLauncherUpdate();
                
                if (updateInfo != null)
                {
                    ShowUpdateDialog(updateInfo);
                }
                else
                {
                    Console.WriteLine("Обновлений не найдено, текущая версия актуальна");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка проверки обновлений лаунчера: {ex.Message}");
            }
        }

        private void ShowUpdateDialog(LauncherUpdateInfo updateInfo)
        {
            // Показываем диалог обновления в основном потоке
            this.Dispatcher.Invoke(() =>
            {
                // Dispatcher.Invoke runs this dialog synchronously, inline when already on the UI
                // thread, and the caller waits until the user answers.
                var result = MessageBox.Show(
                    $"Доступно обновление лаунчера!\n\n" +
                    $"Текущая версия: {_launcherUpdateService.GetCurrentVersion()}\n" +
                    $"Новая версия: {updateInfo.Version}\n\n" +
                    $"Изменения:\n{updateInfo.Changelog}\n\n" +
                    $"Размер: {FormatBytes(updateInfo.FileSize)}\n\n" +
                    $"Установить обновление сейчас?",
                    "Обновление лаунчера",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information
                );

                if (result == MessageBoxResult.Yes)
                {
                    // InstallLauncherUpdate is async void, so the install starts here without
                    // being awaited.
                    InstallLauncherUpdate(updateInfo);
                }
                else
                {
                    // Если обновление критическое, но пользователь отказался
                    if (updateInfo.IsCritical)
                    {
                        // A declined critical update only gets this warning; nothing forces the
                        // install or stops the launcher.
                        MessageBox.Show(
                            "Это критическое обновление. Лаунчер может работать некорректно без его установки.",
                            "Критическое обновление",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning
                        );
                    }
                }
            });
        }

        /// <summary>
        /// Each handler below goes through Dispatcher.Invoke so the controls are only touched on
        /// the UI thread, whichever thread raises the event.
        /// </summary>
        private async void InstallLauncherUpdate(LauncherUpdateInfo updateInfo)
        {
            // The progress window is built in code: a status line above a bar, inside a 20-pixel
            // margin. It is shown without being modal.
            try
            {
                // Создаем диалог прогресса обновления
                var progressWindow = new Window
                {
                    Title = $"Обновление лаунчера до v{updateInfo.Version}",
                    Width = 400,
                    Height = 150,
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize
                };

                var stackPanel = new StackPanel { Margin = new Thickness(20) };
                
                // The bar keeps its default range of 0 to 100, which matches the percentage the
                // progress handler writes.
                var progressBar = new ProgressBar 
                { 
                    Height = 20, 
                    Margin = new Thickness(0, 10, 0, 10) 
                };
                
                var statusText = new TextBlock 
                { 
                    TextAlignment = TextAlignment.Center 
                };

                stackPanel.Children.Add(statusText);
                stackPanel.Children.Add(progressBar);
                progressWindow.Content = stackPanel;

                // Подписываемся на события обновления
                _launcherUpdateService.ProgressChanged += (downloaded, total) =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        // A zero total is skipped, which keeps NaN or Infinity out of the bar; for
                        // example, 3 MB of 12 MB sets the bar to 25.
                        if (total > 0)
                        {
                            progressBar.Value = (double)downloaded / total * 100;
                            statusText.Text = $"Загрузка: {FormatBytes(downloaded)} / {FormatBytes(total)}";
                        }
                    });
                };

                // Status messages overwrite the same text block as the progress handler, so the
                // line shows whichever event came last.
                _launcherUpdateService.StatusChanged += (status) =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        statusText.Text = status;
                    });
                };

                // Only this handler closes the progress window. On success it refreshes the
                // version label through UpdateVersionInUI; on failure it shows an error box.
                _launcherUpdateService.UpdateCompleted += (success) =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        progressWindow.Close();
                        
                        if (success)
                        {
                            // Обновляем версию в интерфейсе
                            UpdateVersionInUI();
                        }
                        else
                        {
                            MessageBox.Show(
                                "Ошибка установки обновления. Попробуйте позже.",
                                "Ошибка обновления",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error
                            );
                        }
                    });
                };

                // Show does not block, so the main window stays usable, and the await below lets
                // the dispatcher keep running the progress handlers.
                progressWindow.Show();
                await _launcherUpdateService.DownloadAndInstallUpdate(updateInfo);
            }
            catch (Exception ex)
            {
                // Handles exceptions thrown by DownloadAndInstallUpdate itself. Failures that the
                // service reports through UpdateCompleted go to the handler above instead.
                MessageBox.Show($"Ошибка при установке обновления: {ex.Message}", 
                              "Ошибка обновления", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadBackgroundImage()
        {
            try
            {
                // The image is read from the Resources folder beside the executable, because
                // _launcherDirectory still holds AppContext.BaseDirectory at this point. A missing
                // file simply leaves no background.
                string bgPath = Path.Combine(_launcherDirectory, "Resources", "background.jpg");
                if (File.Exists(bgPath))
                {
                    BackgroundImage.Source = new BitmapImage(new Uri(bgPath));
                    BackgroundImage.Opacity = 0.2;
                }
            }
            catch (Exception ex)
            {
                // Load errors are only logged, and the window goes on without a background.
                Console.WriteLine($"Ошибка загрузки фона: {ex.Message}");
            }
        }

        private void LoadConfig()
        {
            _config = _configService.LoadConfig();
            
            // An empty value or the literal "game" maps to a Game folder beside the launcher. Any
            // other relative path is resolved against the launcher folder, and a rooted path is
            // kept as it is. For example, with the launcher in C:\L\, games\x becomes
            // C:\L\games\x.
            if (string.IsNullOrEmpty(_config.GamePath) || _config.GamePath == "game")
            {
                _config.GamePath = Path.Combine(_launcherDirectory, "Game");
            }
            else if (!Path.IsPathRooted(_config.GamePath))
            {
                _config.GamePath = Path.Combine(_launcherDirectory, _config.GamePath);
            }
            
            LaunchOptionsTextBox.Text = _config.LaunchOptions;
            GamePathText.Text = _config.GamePath;
            AutoUpdateCheckBox.IsChecked = _config.AutoUpdate;
            CloseOnLaunchCheckBox.IsChecked = _config.CloseOnLaunch;

            // Saved at once, so the resolved absolute path replaces the empty or relative value in
            // the stored config.
            _configService.SaveConfig(_config);
            Console.WriteLine("=== ПУТЬ КОНФИГУРАЦИИ ===");
            Console.WriteLine($"GamePath в конфиге: {_config.GamePath}");
        }

        private void UpdateGamePathRelativeToLauncher()
        {
            // Compares the current executable folder with the folder saved in the config using
            // plain string inequality, so any difference, even in letter case, counts as a move.
            string currentDir = AppContext.BaseDirectory;
            if (currentDir != _launcherDirectory)
            {
                string absoluteGamePath = _config.GamePath ?? string.Empty;
                // Only a game path inside the old launcher folder is rebased; for a path elsewhere
                // nothing changes, not even the saved LauncherDirectory. For example, with old
                // folder C:\A\, game C:\A\Game and new folder D:\B\, the relative part Game gives
                // D:\B\Game.
                if (absoluteGamePath.StartsWith(_launcherDirectory))
                {
                    string relativePath = Path.GetRelativePath(_launcherDirectory, absoluteGamePath);
                    _config.GamePath = Path.Combine(currentDir, relativePath);
                    // The new folder is stored in both the field and the config, so the next start
                    // sees no move.
                    _launcherDirectory = currentDir;
                    _config.LauncherDirectory = currentDir;
                    _configService.SaveConfig(_config);
                    GamePathText.Text = _config.GamePath;
                    CheckGameInstallation();
                    Console.WriteLine($"Путь к игре обновлен: {_config.GamePath}");
                }
            }
        }

        private void InitializeEvents()
        {
            // Called once from the constructor. Download progress and extraction progress both
            // drive the same progress bar through their handlers.
            _gameService.GameStatusChanged += OnGameStatusChanged;
            _gameService.GameRunningChanged += OnGameRunningChanged;
            _downloadService.ProgressChanged += OnDownloadProgressChanged;
            _downloadService.StatusChanged += OnDownloadStatusChanged;
            _downloadService.DownloadCompleted += OnDownloadCompleted;
            _downloadService.ExtractionProgressChanged += OnExtractionProgressChanged;
        }

        private void OnGameRunningChanged(bool isRunning)
        {
            Dispatcher.Invoke(() =>
            {
                // This handler does not look at the installation state: false always re-enables
                // the play button and true always disables it.
                if (isRunning)
                {
                    PlayButton.Content = "ИГРА ЗАПУЩЕНА";
                    PlayButton.IsEnabled = false;
                    StatusText.Text = "Игра запущена";
                }
                else
                {
                    PlayButton.Content = "ИГРАТЬ";
                    PlayButton.IsEnabled = true;
                    StatusText.Text = "Готов к работе";
                }
            });
        }

        private void CheckGameInstallation()
        {
            var status = _installationService.CheckInstallation(_config.GamePath);
            UpdateInstallationUI(status);
        }

        private void UpdateInstallationUI(InstallationStatus status)
        {
            if (status.IsInstalled)
            {
                HomePanel.Visibility = Visibility.Visible;
                DownloadPanel.Visibility = Visibility.Collapsed;
                PlayButton.IsEnabled = true;
                InstallStatusText.Text = "✅ Игра установлена и готова к запуску";
            }
            else
            {
                HomePanel.Visibility = Visibility.Collapsed;
                DownloadPanel.Visibility = Visibility.Visible;
                PlayButton.IsEnabled = false;
                InstallStatusText.Text = "❌ Игра не установлена";

                // Lists at most five missing files, then one line with the count of the rest. For
                // example, eight missing files show five names and a line for the other 3.
                if (status.MissingFiles != null && status.MissingFiles.Any())
                {
                    MissingFilesText.Text = $"Отсутствующие файлы:\n{string.Join("\n", status.MissingFiles.Take(5))}";
                    if (status.MissingFiles.Length > 5)
                        MissingFilesText.Text += $"\n... и еще {status.MissingFiles.Length - 5} файлов";
                }

                // Resets the download controls to their idle state: the button is shown, and the
                // bar and cancel button are hidden.
                DownloadButton.Visibility = Visibility.Visible;
                DownloadProgressBar.Visibility = Visibility.Collapsed;
                CancelDownloadButton.Visibility = Visibility.Collapsed;
                DownloadProgressText.Text = "Готов к загрузке";
            }

            // The size is computed in both branches. A null path falls back to the relative name
            // Game, which resolves against the process working directory.
            long installationSize = _installationService.CalculateInstallationSize(_config.GamePath ?? "Game");
            InstallInfoText.Text = $"Размер установки: {FormatBytes(installationSize)}";
            Console.WriteLine($"UI обновлен - установка: {status.IsInstalled}");
        }

        private void OnDownloadProgressChanged(long downloaded, long total)
        {
            Dispatcher.Invoke(() =>
            {
                // A zero total is skipped; for example, 1 GB of 4 GB sets the bar to 25 and the
                // text to roughly 1.0 GB / 4.0 GB (25.0%).
                if (total > 0)
                {
                    double percent = (double)downloaded / total * 100;
                    DownloadProgressBar.Value = percent;
                    DownloadProgressText.Text = $"{FormatBytes(downloaded)} / {FormatBytes(total)} ({percent:F1}%)";
                    InstallStatusText.Text = $"Загрузка: {FormatBytes(downloaded)} / {FormatBytes(total)} ({percent:F1}%)";
                }
            });
        }

        private void OnExtractionProgressChanged(int processed, int total)
        {
            Dispatcher.Invoke(() =>
            {
                // Reuses the download bar, so the bar starts again from 0 once extraction begins;
                // for example, 150 of 600 files shows 25.0%.
                if (total > 0)
                {
                    double percent = (double)processed / total * 100;
                    DownloadProgressBar.Value = percent;
                    DownloadProgressText.Text = $"Распаковка: {processed}/{total} файлов ({percent:F1}%)";
                    InstallStatusText.Text = $"Распаковка: {processed}/{total} файлов ({percent:F1}%)";
                }
            });
        }

        private void OnDownloadStatusChanged(string status)
        {
            Dispatcher.Invoke(() =>
            {
                InstallStatusText.Text = status;
                // Statuses containing this word also replace the line under the bar, where the
                // extraction counts are shown; other statuses only reach the install status text.
                if (status.Contains("Распаковка"))
                {
                    DownloadProgressText.Text = status;
                }
            });
        }

        private void OnDownloadCompleted(bool success)
        {
            Dispatcher.Invoke(() =>
            {
                // Restores the idle download controls whatever the outcome.
                DownloadProgressBar.Visibility = Visibility.Collapsed;
                CancelDownloadButton.Visibility = Visibility.Collapsed;
                DownloadButton.Visibility = Visibility.Visible;
                
                if (success)
                {
                    InstallStatusText.Text = "✅ Загрузка завершена!";
                    DownloadProgressText.Text = "Готово!";
                    // Re-reads the installation, which switches to the home panel once the
                    // required files are found.
                    CheckGameInstallation();
                }
                else
                {
                    InstallStatusText.Text = "❌ Ошибка загрузки";
                    DownloadProgressText.Text = "Ошибка";
                    // Relabels the button for a retry; clicking it runs DownloadButton_Click again
                    // with the same game path.
                    DownloadButton.Content = "ПОВТОРИТЬ ЗАГРУЗКУ";
                }
            });
        }

        private void OnGameStatusChanged(string status)
        {
            Dispatcher.Invoke(() => { StatusText.Text = status; });
        }

        private async void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // Switches to the busy state before the await. Only OnDownloadCompleted switches back,
            // so the download button stays hidden until the service raises that event.
            DownloadButton.Visibility = Visibility.Collapsed;
            DownloadProgressBar.Visibility = Visibility.Visible;
            CancelDownloadButton.Visibility = Visibility.Visible;
            DownloadProgressBar.Value = 0;
            DownloadProgressText.Text = "Подготовка...";

            // The download is described in code; a FileSize of 15728640000 bytes would format as
            // 14.6 GB through FormatBytes.
            var downloadInfo = new DownloadInfo
            {
                DownloadUrl = "https://game-files.example/launcher/game/game.zip",
                FileName = "game.zip",
                FileSize = 15728640000L
            };

            // Receives the resolved game path. Progress, status and completion come back through
            // the handlers wired in InitializeEvents.
            await _downloadService.DownloadGameFiles(_config.GamePath, downloadInfo);
        }

        private void CancelDownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // Only asks the service to cancel; the controls are not reset here and are left to
            // OnDownloadCompleted.
            _downloadService.CancelDownload();
        }

        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            // Re-checks the files on disk at each click, whatever the panels currently show.
            var status = _installationService.CheckInstallation(_config.GamePath);
            if (!status.IsInstalled)
            {
                MessageBox.Show("Игра не установлена. Пожалуйста, скачайте и установите игру сначала.", 
                              "Игра не установлена", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Steam must be running. OK gives one more check after a two-second wait, while Cancel
            // or a second failed check aborts without touching the play button.
            if (!IsSteamRunning())
            {
                var result = MessageBox.Show(
                    "Для запуска игры требуется запущенный Steam клиент.\n\n" +
                    "Пожалуйста, запустите Steam и нажмите OK для продолжения,\n" +
                    "или Cancel для отмены запуска.",
                    "Steam не запущен", 
                    MessageBoxButton.OKCancel, 
                    MessageBoxImage.Warning);
                
                if (result == MessageBoxResult.Cancel) return;
                
                await Task.Delay(2000);
                if (!IsSteamRunning())
                {
                    MessageBox.Show(
                        "Steam все еще не запущен. Пожалуйста, запустите Steam и попробуйте снова.", 
                        "Steam не запущен", 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Error);
                    return;
                }
            }

            // Keeps the original label so the catch can restore it after a failed launch.
            Button button = (Button)sender;
            object originalContent = button.Content;

            try
            {
                button.Content = "ЗАПУСК...";
                button.IsEnabled = false;
                StatusText.Text = "Запуск игры...";

                await _gameService.LaunchGame(_config);

                // Shutdown follows as soon as LaunchGame returns, so with CloseOnLaunch the
                // launcher does not stay to track the game. The game-running prompt is unhooked
                // first: the game that was just started keeps running.
                if (_config.CloseOnLaunch)
                {
                    this.Closing -= MainWindow_Closing;
                    Application.Current.Shutdown();
                }
                else
                {
                    // The button stays disabled here; OnGameRunningChanged(false) re-enables it
                    // when the game service reports that the game has stopped.
                    button.Content = "ИГРА ЗАПУЩЕНА";
                    button.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Ошибка: {ex.Message}";
                MessageBox.Show($"Ошибка запуска игры: {ex.Message}", "Ошибка", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
                button.Content = originalContent;
                button.IsEnabled = true;
            }
        }

        private bool IsSteamRunning()
        {
            try
            {
                // Looks for a process named steam. Any exception from the query counts as not
                // running, which sends the user to the prompt.
                Process[] processes = Process.GetProcessesByName("steam");
                return processes.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        private void HomeNav_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            
            // Re-reads the installation on every visit, so returning home after a download shows
            // the right panel.
            var status = _installationService.CheckInstallation(_config.GamePath);
            if (status.IsInstalled)
            {
                HomePanel.Visibility = Visibility.Visible;
                DownloadPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                HomePanel.Visibility = Visibility.Collapsed;
                DownloadPanel.Visibility = Visibility.Visible;
            }
            SettingsPanel.Visibility = Visibility.Collapsed;
        }

        private void SettingsNav_Checked(object sender, RoutedEventArgs e)
        {
            if (!_isInitialized) return;
            
            HomePanel.Visibility = Visibility.Collapsed;
            DownloadPanel.Visibility = Visibility.Collapsed;
            SettingsPanel.Visibility = Visibility.Visible;
        }

        private void SaveSettings()
        {
            if (!_isInitialized) return;
            
            _config.LaunchOptions = LaunchOptionsTextBox.Text;
            // An indeterminate checkbox, whose IsChecked is null, is stored as true; the same
            // holds for CloseOnLaunch below.
            _config.AutoUpdate = AutoUpdateCheckBox.IsChecked ?? true;
            _config.CloseOnLaunch = CloseOnLaunchCheckBox.IsChecked ?? true;
            // Writes the whole config each time; the text box handler calls this on every text
            // change.
            _configService.SaveConfig(_config);
        }

        private void LaunchOptionsTextBox_TextChanged(object sender, TextChangedEventArgs e) { SaveSettings(); }
        private void AutoUpdateCheckBox_Checked(object sender, RoutedEventArgs e) { SaveSettings(); }
        private void AutoUpdateCheckBox_Unchecked(object sender, RoutedEventArgs e) { SaveSettings(); }
        private void CloseOnLaunchCheckBox_Checked(object sender, RoutedEventArgs e) { SaveSettings(); }
        private void CloseOnLaunchCheckBox_Unchecked(object sender, RoutedEventArgs e) { SaveSettings(); }

        private string FormatBytes(long bytes)
        {
            string[] suffix = { "B", "KB", "MB", "GB" };
            int i = 0;
            decimal dBytes = bytes;
            // Divides while the next step would round to at least 1, so a unit is used once the
            // value reaches about half of it. Math.Round on a decimal rounds halves to even, so
            // 512 stays 512.0 B while 600 becomes 0.6 KB, and 1536 gives 1.5 KB.
            while (Math.Round(dBytes / 1024) >= 1)
            {
                dBytes = dBytes / 1024;
                i++;
            }
            return $"{dBytes:n1} {suffix[i]}";
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Goes through Closing like any other close, so the running-game prompt and the
            // cancellations apply.
            Close();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Presses that start on a text box, button, checkbox or radio button are left to that
            // control; any other left press drags the window.
            if (e.OriginalSource is FrameworkElement element && 
                (element is TextBox || element is Button || element is CheckBox || element is RadioButton))
            {
                return;
            }
            this.DragMove();
        }
    }
}
