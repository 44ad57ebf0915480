/*
 * Main launcher screen: it loads saved settings and remote configuration, works out whether the
 * client needs installing, updating or can be played, and drives install, repair, uninstall,
 * launcher self-update and game launch. Long jobs go through RunOperationAsync, which owns the
 * shared cancellation source and the busy flag that enables or disables commands. Progress reports
 * from the services come back through one Progress<T> into Apply, which fills the bound progress
 * properties. RefreshStatusAsync reruns after each job, so the primary button and status texts
 * follow the latest UpdateStatus. Launch checks the files first, then picks a route to the game
 * server.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using MimeBex.Core;
using MimeBex.Core.Abstractions;
using MimeBex.Core.Models;
using MimeBex.UI.Mvvm;
using MimeBex.UI.Services;
using Microsoft.Extensions.Logging;

namespace MimeBex.UI.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private readonly IConfigProvider _config;
    private readonly ISettingsStore _settings;
    private readonly IUpdateService _updates;
    private readonly ISelfUpdateService _selfUpdate;
    private readonly IGameLauncher _game;
    private readonly IConnectionProbe _probe;
    private readonly ITunnelService _tunnel;
    private readonly IMetadataClient _metadata;
    private readonly IDialogService _dialogs;
    private readonly ILogger<MainViewModel> _logger;
    private readonly IProgress<OperationProgress> _progress;

    /// <summary>
    /// Cancellation source for the job RunOperationAsync is running; it is null between jobs, which
    /// is why CancelCommand calls Cancel through a null-conditional.
    /// </summary>
    private CancellationTokenSource? _operation;
    private LauncherPage _page;
    private bool _isBusy;
    private double _progressValue;
    private bool _serverOnline;
    private int _connectionModeIndex;
    private bool _borderless;
    /// <summary>
    /// Last result of RefreshStatusAsync; RunPrimaryAsync chooses its branch from this value, not
    /// from a fresh check.
    /// </summary>
    private UpdateStatus _status = new(false, "—", "—", false, false, string.Empty);
    private string _productName = "MU JALNETO BY";
    private string _statusText = "Инициализация…";
    private string _speedText = string.Empty;
    private string _etaText = string.Empty;
    private string _sizeText = string.Empty;
    private string _currentFile = string.Empty;
    private string _primaryButtonText = "УСТАНОВИТЬ";
    private string _clientVersionText = "Не установлен";
    private string _launcherVersionText = "Launcher 1.0.0";
    private string _runningClientsText = "Активных окон: 0 из 5";
    private string _serverStatusText = "Проверка…";
    private string _latencyText = string.Empty;
    private string _routeText = "—";
    private string _clientSizeText = "—";
    private string _freeSpaceText = "—";
    private string _updateStateText = "—";
    private string _repairSummary = "Проверка не запускалась";
    private string _installPath = string.Empty;
    private int _resolutionIndex = 3;
    private bool _windowMode = true;
    private bool _sound = true;
    private bool _music = true;
    private bool _autoUpdate = true;
    private bool _minimizeToTray = true;

    public MainViewModel(
        IConfigProvider config,
        ISettingsStore settings,
        IUpdateService updates,
        ISelfUpdateService selfUpdate,
        IGameLauncher game,
        IConnectionProbe probe,
        ITunnelService tunnel,
        IMetadataClient metadata,
        IDialogService dialogs,
        ILogger<MainViewModel> logger)
    {
        _config = config;
        _settings = settings;
        _updates = updates;
        _selfUpdate = selfUpdate;
        _game = game;
        _probe = probe;
        _tunnel = tunnel;
        _metadata = metadata;
        _dialogs = dialogs;
        _logger = logger;
        // Progress<T> captures the synchronization context current at construction, so Apply runs
        // on that context no matter which thread a service reports from.
        _progress = new Progress<OperationProgress>(Apply);

        // Only commands given a predicate here depend on IsBusy; the IsBusy setter must re-raise
        // CanExecuteChanged for each of them.
        PrimaryCommand = new AsyncRelayCommand(RunPrimaryAsync, () => !IsBusy);
        RepairCommand = new AsyncRelayCommand(RunRepairAsync, () => !IsBusy && IsInstalled);
        CancelCommand = new RelayCommand(() => _operation?.Cancel(), () => IsBusy);
        BrowseCommand = new RelayCommand(BrowseInstallPath, () => !IsBusy);
        SaveSettingsCommand = new AsyncRelayCommand(SaveSettingsAsync, () => !IsBusy);
        TestConnectionCommand = new AsyncRelayCommand(TestConnectionAsync, () => !IsBusy);
        MinimizeClientsCommand = new RelayCommand(() => _game.MinimizeAll());
        RestoreClientsCommand = new RelayCommand(() => _game.RestoreAll());
        OpenWebsiteCommand = new RelayCommand(() => OpenUrl(_config.Current.WebsiteUrl));
        OpenLogsCommand = new RelayCommand(() => OpenUrl(LauncherPaths.LogDirectory));
        NavigateCommand = new RelayCommand<string>(Navigate);
        UninstallCommand = new AsyncRelayCommand(UninstallAsync, () => !IsBusy && IsInstalled);
    }

    public LauncherPage Page
    {
        get => _page;
        private set
        {
            // SetProperty returns false when the value is unchanged, so the five derived page
            // flags are only re-announced on a real page change.
            if (!SetProperty(ref _page, value)) return;
            OnPropertyChanged(nameof(IsHome));
            OnPropertyChanged(nameof(IsNews));
            OnPropertyChanged(nameof(IsSettings));
            OnPropertyChanged(nameof(IsRepair));
            OnPropertyChanged(nameof(IsAbout));
        }
    }

    public bool IsHome => Page == LauncherPage.Home;
    public bool IsNews => Page == LauncherPage.News;
    public bool IsSettings => Page == LauncherPage.Settings;
    public bool IsRepair => Page == LauncherPage.Repair;
    public bool IsAbout => Page == LauncherPage.About;

    private void Navigate(string? page)
    {
        // Parsing ignores case, so "settings" selects Settings; a null or unknown name leaves the
        // current page as it is.
        if (Enum.TryParse<LauncherPage>(page, ignoreCase: true, out var target)) Page = target;
    }

    public AsyncRelayCommand PrimaryCommand { get; }
    public AsyncRelayCommand RepairCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand BrowseCommand { get; }
    public AsyncRelayCommand SaveSettingsCommand { get; }
    public AsyncRelayCommand TestConnectionCommand { get; }
    public RelayCommand MinimizeClientsCommand { get; }
    public RelayCommand RestoreClientsCommand { get; }
    public RelayCommand OpenWebsiteCommand { get; }
    public RelayCommand OpenLogsCommand { get; }
    public RelayCommand<string> NavigateCommand { get; }
    public AsyncRelayCommand UninstallCommand { get; }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // Seven commands take IsBusy into account, and each must be told to re-query its
            // predicate. A command added with an IsBusy predicate has to be added to this list, or
            // its button state goes stale.
            if (!SetProperty(ref _isBusy, value)) return;
            OnPropertyChanged(nameof(IsCancelVisible));
            PrimaryCommand.RaiseCanExecuteChanged();
            RepairCommand.RaiseCanExecuteChanged();
            CancelCommand.RaiseCanExecuteChanged();
            BrowseCommand.RaiseCanExecuteChanged();
            SaveSettingsCommand.RaiseCanExecuteChanged();
            TestConnectionCommand.RaiseCanExecuteChanged();
            UninstallCommand.RaiseCanExecuteChanged();
        }
    }

    public bool IsCancelVisible => IsBusy;

    public string ProductName { get => _productName; private set => SetProperty(ref _productName, value); }
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public double ProgressValue { get => _progressValue; private set => SetProperty(ref _progressValue, value); }
    public string SpeedText { get => _speedText; private set => SetProperty(ref _speedText, value); }
    public string EtaText { get => _etaText; private set => SetProperty(ref _etaText, value); }
    public string SizeText { get => _sizeText; private set => SetProperty(ref _sizeText, value); }
    public string CurrentFile { get => _currentFile; private set => SetProperty(ref _currentFile, value); }

    public string PrimaryButtonText { get => _primaryButtonText; private set => SetProperty(ref _primaryButtonText, value); }
    public string ClientVersionText { get => _clientVersionText; private set => SetProperty(ref _clientVersionText, value); }
    public string LauncherVersionText { get => _launcherVersionText; private set => SetProperty(ref _launcherVersionText, value); }
    public string RunningClientsText { get => _runningClientsText; private set => SetProperty(ref _runningClientsText, value); }
    public string ServerStatusText { get => _serverStatusText; private set => SetProperty(ref _serverStatusText, value); }
    public bool ServerOnline { get => _serverOnline; private set => SetProperty(ref _serverOnline, value); }
    public string LatencyText { get => _latencyText; private set => SetProperty(ref _latencyText, value); }
    public string RouteText { get => _routeText; private set => SetProperty(ref _routeText, value); }
    public string ClientSizeText { get => _clientSizeText; private set => SetProperty(ref _clientSizeText, value); }
    public string FreeSpaceText { get => _freeSpaceText; private set => SetProperty(ref _freeSpaceText, value); }
    public string UpdateStateText { get => _updateStateText; private set => SetProperty(ref _updateStateText, value); }
    public string RepairSummary { get => _repairSummary; private set => SetProperty(ref _repairSummary, value); }
    public ObservableCollection<NewsItem> News { get; } = [];

    /// <summary>
    /// Delegates to the update service, so the setter of no property raises its change;
    /// RefreshStatusAsync announces it by hand.
    /// </summary>
    public bool IsInstalled => _updates.IsInstalled;

    public string InstallPath { get => _installPath; set => SetProperty(ref _installPath, value); }
    public int ConnectionModeIndex { get => _connectionModeIndex; set => SetProperty(ref _connectionModeIndex, value); }
    public int ResolutionIndex { get => _resolutionIndex; set => SetProperty(ref _resolutionIndex, value); }
    public bool WindowMode { get => _windowMode; set => SetProperty(ref _windowMode, value); }
    public bool Borderless { get => _borderless; set => SetProperty(ref _borderless, value); }
    public bool Sound { get => _sound; set => SetProperty(ref _sound, value); }
    public bool Music { get => _music; set => SetProperty(ref _music, value); }
    public bool AutoUpdate { get => _autoUpdate; set => SetProperty(ref _autoUpdate, value); }
    public bool MinimizeToTray { get => _minimizeToTray; set => SetProperty(ref _minimizeToTray, value); }

    /// <summary>
    /// Startup sequence, meant to run once the view is shown. The order matters: the remote config
    /// must be refreshed before a default install path can be resolved from it, and the game's own
    /// settings are merged into the state before it is copied into the bound properties.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            var state = await _settings.LoadAsync();
            await _config.RefreshAsync();

            // A blank saved path falls back to the configured default, resolved through
            // LauncherPaths.
            if (string.IsNullOrWhiteSpace(state.InstallPath))
                state.InstallPath = LauncherPaths.ResolveInstallPath(_config.Current.DefaultInstallPath);

            try
            {
                // A failure here is only logged, so a missing or broken game config file does not
                // stop startup.
                _game.LoadGameSettings(state);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось прочитать Config.ini");
            }
            ProductName = _config.Current.ProductName;
            LauncherVersionText = $"Launcher {AppInfo.Version}";
            InstallPath = state.InstallPath;
            ConnectionModeIndex = (int)state.ConnectionMode;
            ResolutionIndex = state.ResolutionIndex;
            WindowMode = state.WindowMode;
            Borderless = state.Borderless;
            Sound = state.Sound;
            Music = state.Music;
            AutoUpdate = state.AutoUpdate;
            MinimizeToTray = state.MinimizeToTrayAfterLaunch;

            // Status and the launcher update check are awaited in order. News and server probing
            // run fire-and-forget, and each catches its own errors.
            await RefreshStatusAsync();
            await CheckLauncherUpdateAsync();
            _ = LoadNewsAsync();
            _ = ProbeServerAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка инициализации");
            StatusText = "Не удалось получить данные с сервера обновлений";
            _dialogs.ShowError(ex.Message);
        }
    }

    /// <summary>
    /// When there is no update, nothing happens. Declining a mandatory update shuts the launcher
    /// down after a notice; declining an optional one simply continues. A successful apply also
    /// requests shutdown, presumably so the new launcher can take over.
    /// </summary>
    private async Task CheckLauncherUpdateAsync()
    {
        var update = await _selfUpdate.CheckAsync();

        if (update is null) return;

        var question = update.Mandatory
            ? "Доступно обязательное обновление лаунчера " + update.Version + ". Установить сейчас?"
            : "Доступна новая версия лаунчера " + update.Version + ". Установить сейчас?";
        if (!_dialogs.Confirm(question, "Обновление лаунчера"))
        {
            if (update.Mandatory)
            {
                _dialogs.ShowInfo("Без обновления лаунчер работать не будет.", "Mu Online JALNETO");
                RequestShutdown?.Invoke();
            }
            return;
        }

        if (await RunOperationAsync(token => _selfUpdate.ApplyAsync(update, _progress, token), "Обновление лаунчера"))
            RequestShutdown?.Invoke();
    }

    public event Action? RequestShutdown;

    /// <summary>Просит окно свернуться в трей после запуска игры.</summary>
    public event Action? RequestHideToTray;

    /// <summary>
    /// Re-reads the update status and derives the UI texts from it. Precedence is launcher too old,
    /// then not installed, then update available, then ready to play, so an outdated launcher hides
    /// every client state.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        _status = await _updates.CheckAsync();
        // IsInstalled only delegates, so its change and the two commands whose predicates use it
        // are announced here explicitly.
        OnPropertyChanged(nameof(IsInstalled));
        RepairCommand.RaiseCanExecuteChanged();
        UninstallCommand.RaiseCanExecuteChanged();

        if (_status.LauncherTooOld)
        {
            PrimaryButtonText = "ОБНОВИТЬ ЛАУНЧЕР";
            StatusText = "Нужен лаунчер " + _status.RequiredLauncherVersion + " или новее";
            UpdateStateText = "лаунчер устарел";
        }
        else if (!_status.IsInstalled)
        {
            PrimaryButtonText = "УСТАНОВИТЬ";
            StatusText = "Клиент не установлен";
            UpdateStateText = "не установлен";
        }
        else if (_status.ClientUpdateAvailable)
        {
            PrimaryButtonText = "ОБНОВИТЬ";
            StatusText = "Доступно обновление до " + _status.RemoteVersion;
            UpdateStateText = "доступна " + _status.RemoteVersion;
        }
        else
        {
            PrimaryButtonText = "ИГРАТЬ";
            StatusText = "Клиент готов к запуску";
            UpdateStateText = "актуально";
        }

        ClientVersionText = _status.IsInstalled ? "Версия " + _status.LocalVersion : "Не установлен";
        RunningClientsText = $"Активных окон: {_game.RunningClients} из {_game.MaxClients}";
        UpdateDiskInfo();
    }

    /// <summary>
    /// Free space comes from the root of the full install path, e.g. "D:\Games\Client" gives "D:\".
    /// The client size is summed over every file on a background task.
    /// </summary>
    private void UpdateDiskInfo()
    {
        try
        {
            var drive = Path.GetPathRoot(Path.GetFullPath(InstallPath));
            if (!string.IsNullOrEmpty(drive))
            {
                // Any failure, such as an invalid path or drive, shows "—" instead of a size.
                FreeSpaceText = OperationProgress.FormatSize(new DriveInfo(drive).AvailableFreeSpace);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Не удалось определить свободное место");
            FreeSpaceText = "—";
        }

        if (!Directory.Exists(InstallPath))
        {
            ClientSizeText = "—";
            return;
        }

        // The path is copied into a local so that editing InstallPath while the scan runs does not
        // change which folder is measured.
        var path = InstallPath;
        _ = Task.Run(() =>
            {
                try
                {
                    long total = 0;
                    // An IO error anywhere in the recursive walk makes the whole result "—" rather
                    // than a partial total.
                    foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                        total += new FileInfo(file).Length;
                    return OperationProgress.FormatSize(total);
                }
                catch
                {
                    return "—";
                }
            })
            .ContinueWith(task => ClientSizeText = task.Result, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private async Task LoadNewsAsync()
    {
        try
        {
            var feed = await _metadata.GetNewsAsync(_config.Current.UpdateBaseUrl);
            // The list is cleared before it is refilled. A null or empty feed produces one
            // informational item pointing to the website, so the news page is never blank after a
            // successful fetch.
            News.Clear();
            if (feed is null || feed.Items.Count == 0)
            {
                News.Add(new NewsItem
                {
                    Title = "Лента новостей пока пуста",
                    Date = string.Empty,
                    Summary = "Новости появятся здесь, как только они будут опубликованы на " + _config.Current.WebsiteUrl + "."
                });
                return;
            }

            foreach (var item in feed.Items)
                News.Add(item);
        }
        catch (Exception ex)
        {
            // Failures are only logged; the user gets no dialog for news.
            _logger.LogWarning(ex, "Не удалось загрузить новости");
        }
    }

    private async Task ProbeServerAsync()
    {
        try
        {
            // Uses the mode currently selected in the UI, which may not be saved yet; the launch
            // path reads the saved mode instead.
            var route = await _probe.SelectAsync((ConnectionMode)ConnectionModeIndex);
            ServerOnline = route.Reachable;
            ServerStatusText = route.Reachable ? "Онлайн" : "Недоступен";
            // Latency is truncated to whole milliseconds, e.g. 48.7 ms shows as "48 мс"; a missing
            // latency shows "—".
            LatencyText = route.Latency is { } latency ? $"{(int)latency.TotalMilliseconds} мс" : "—";
            // Any index outside Direct and Tunnel is labelled automatic.
            RouteText = (ConnectionMode)ConnectionModeIndex switch
            {
                ConnectionMode.Direct => "прямое",
                ConnectionMode.Tunnel => "туннель",
                _ => "авто"
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось проверить игровой сервер");
            ServerStatusText = "Неизвестно";
        }
    }

    /// <summary>
    /// One button, four meanings, picked from the cached status in the same precedence as
    /// RefreshStatusAsync. The launcher update is re-checked here because the cached status only
    /// says the launcher is too old, not which package to apply.
    /// </summary>
    private async Task RunPrimaryAsync()
    {
        if (_status.LauncherTooOld)
        {
            var update = await _selfUpdate.CheckAsync();
            if (update is null)
            {
                _dialogs.ShowError("Обновление лаунчера ещё не опубликовано на сервере.");
                return;
            }
            if (await RunOperationAsync(token => _selfUpdate.ApplyAsync(update, _progress, token), "Обновление лаунчера"))
                RequestShutdown?.Invoke();
            return;
        }

        if (!_status.IsInstalled)
        {
            // The typed path is saved first, so installation uses what the user entered even
            // without pressing Save.
            await PersistInstallPathAsync();
            // The result of the install is ignored; the status refresh that follows shows whether
            // it succeeded.
            await RunOperationAsync(token => _updates.InstallAsync(_progress, token), "Установка");
            await RefreshStatusAsync();
            return;
        }

        if (_status.ClientUpdateAvailable)
        {
            // Client updates go through the repair path, which verifies and replaces the files.
            await RunRepairAsync();
            return;
        }

        await LaunchAsync();
    }

    /// <summary>
    /// Launch steps in order: verify files, write game settings from the saved state, prepare a
    /// route, start the client. Any false or null step stops the sequence quietly, because that
    /// step has already informed the user. Unexpected exceptions become an error dialog.
    /// </summary>
    private async Task LaunchAsync()
    {
        try
        {
            if (!await VerifyBeforeLaunchAsync()) return;
            _game.ApplyGameSettings(_settings.State);

            var route = await PrepareRouteAsync();
            if (route is null) return;

            _game.Launch();
            RunningClientsText = $"Активных окон: {_game.RunningClients} из {_game.MaxClients}";
            StatusText = "Игра запущена, маршрут: " + RouteText;

            // The tray request only fires after a successful start, and only when the option is
            // on.
            if (MinimizeToTray) RequestHideToTray?.Invoke();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось запустить игру");
            _dialogs.ShowError(ex.Message);
        }
    }

    /// <summary>Выбирает маршрут до игрового сервера согласно режиму подключения.</summary>
    private async Task<ConnectionRoute?> PrepareRouteAsync()
    {
        // Reads the saved mode, not ConnectionModeIndex, so an unsaved change in the UI does not
        // affect the launch.
        var mode = _settings.State.ConnectionMode;

        // Direct mode tears the tunnel down first, so traffic does not go through it. Tunnel mode
        // requires the tunnel to come up and aborts if it does not. Auto probes first.
        if (mode == ConnectionMode.Direct)
            await _tunnel.BringDownAsync();
        else if (mode == ConnectionMode.Tunnel && !await TryRaiseTunnelAsync())
            return null;

        var route = await _probe.SelectAsync(mode);
        if (route.Reachable) return Reported(route);

        // Авто: прямой маршрут не прошёл — пробуем туннель.
        if (mode == ConnectionMode.Auto && _config.Current.TunnelEnabled)
        {
            if (!await TryRaiseTunnelAsync()) return null;
            route = await _probe.SelectAsync(ConnectionMode.Tunnel);
            if (route.Reachable) return Reported(route);
        }

        // Host and port come from the last route probed, which is the tunnel route when the Auto
        // fallback was tried.
        _dialogs.ShowError($"Игровой сервер недоступен ({route.Host}:{route.Port}). Проверьте подключение к интернету.");
        return null;
    }

    /// <summary>
    /// Turns a tunnel failure into a logged error, a dialog and false, so callers can simply abort.
    /// </summary>
    private async Task<bool> TryRaiseTunnelAsync()
    {
        try
        {
            StatusText = "Подключение к туннелю…";
            await _tunnel.EnsureUpAsync(_progress);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось поднять туннель");
            _dialogs.ShowError(ex.Message);
            return false;
        }
    }

    /// <summary>Сверяет файлы клиента с эталоном перед запуском.</summary>
    private async Task<bool> VerifyBeforeLaunchAsync()
    {
        StatusText = "Проверка файлов…";
        var check = await _updates.VerifyBeforeLaunchAsync();
        if (check.Ok)
        {
            StatusText = "Клиент готов к запуску";
            return true;
        }

        // At most five file names are listed. With 8 modified files, five lines are shown,
        // followed by a line "…и ещё 3".
        var names = string.Join("\n", check.Modified.Take(5).Select(f => "  " + f));
        if (check.Modified.Count > 5) names += $"\n  …и ещё {check.Modified.Count - 5}";

        // A critical mismatch always blocks this launch, even after a repair, so the user starts
        // again from the refreshed status. A non-critical one leaves the choice to the user.
        if (check.Critical)
        {
            _logger.LogWarning("Запуск остановлен: изменены исполняемые файлы клиента");
            if (_dialogs.Confirm("Файлы клиента не совпадают с эталоном:\n" + names + "\n\nВосстановить их сейчас?", "Клиент изменён"))
                await RunRepairAsync();
            else
                StatusText = "Запуск отменён: клиент изменён";
            return false;
        }

        StatusText = $"Расходится файлов: {check.Modified.Count}";
        return _dialogs.Confirm($"Не совпадает файлов: {check.Modified.Count}\n{names}\n\nЗапустить игру всё равно?", "Проверка файлов");
    }

    /// <summary>
    /// The report is assigned inside the lambda, so it stays null when the job is cancelled or
    /// fails, and RepairSummary then keeps its previous text.
    /// </summary>
    private async Task RunRepairAsync()
    {
        RepairReport? report = null;
        await RunOperationAsync(async token => report = await _updates.RepairAsync(_progress, token), "Проверка файлов");
        if (report is not null)
        {
            // Unknown and failed counts are only shown when above zero. For example, 120 checked,
            // 2 repaired, 1 missing, 0 and 0 gives just the first three fields.
            RepairSummary = $"Проверено: {report.Checked}   Исправлено: {report.Repaired}   Отсутствовало: {report.Missing}" +
                (report.Unknown > 0 ? $"   Лишних файлов: {report.Unknown}" : string.Empty) +
                (report.Failed > 0 ? $"   Не удалось восстановить: {report.Failed}" : string.Empty);
        }
        // The status is refreshed whatever the outcome, so the button reflects what is on disk
        // now.
        await RefreshStatusAsync();
    }

    private async Task UninstallAsync()
    {
        // Uninstalling is refused while any client window is counted as running.
        if (_game.RunningClients > 0)
        {
            _dialogs.ShowError($"Сначала закройте игру: запущено окон — {_game.RunningClients}.");
            return;
        }

        // The typed path is saved first, so the confirmation shows the saved path that was just
        // written.
        await PersistInstallPathAsync();
        var path = _settings.State.InstallPath;
        if (!_dialogs.Confirm("Удалить игру из папки\n" + path + "?\n\nБудут удалены только файлы игры. Ваши скриншоты и посторонние файлы останутся, папка исчезнет лишь если окажется пустой. Настройки лаунчера сохранятся.", "Удаление игры"))
            return;

        await RunOperationAsync(token => _updates.UninstallAsync(_progress, token), "Удаление клиента");
        await RefreshStatusAsync();
    }

    /// <summary>Применяет путь, набранный вручную в поле ввода: он равноценен кнопке «Обзор».</summary>
    private async Task PersistInstallPathAsync()
    {
        // Input is trimmed, so "  D:\Games " becomes "D:\Games". An empty or unchanged value skips
        // the save and the log entry.
        var typed = (InstallPath ?? string.Empty).Trim();
        if (typed.Length == 0 || typed == _settings.State.InstallPath) return;
        _settings.State.InstallPath = typed;
        await _settings.SaveAsync();
        _logger.LogInformation("Папка установки изменена на {Path}", typed);
    }

    /// <summary>
    /// Runs one cancellable job. It returns true only when the action finishes without throwing;
    /// cancellation and errors return false, and errors also show a dialog.
    /// </summary>
    private async Task<bool> RunOperationAsync(Func<CancellationToken, Task> action, string title)
    {
        var ok = true;
        // The source is created before IsBusy turns on, so the Cancel button never becomes enabled
        // without a source to cancel.
        _operation = new CancellationTokenSource();
        IsBusy = true;
        ProgressValue = 0;
        StatusText = title + "…";

        try
        {
            await action(_operation.Token);
        }
        catch (OperationCanceledException)
        {
            ok = false;
            StatusText = title + ": отменено";
            _logger.LogInformation("{Title}: операция отменена пользователем", title);
        }
        catch (Exception ex)
        {
            ok = false;
            StatusText = title + ": ошибка";
            _logger.LogError(ex, "{Title} завершилась ошибкой", title);
            _dialogs.ShowError(ex.Message);
        }
        finally
        {
            // Speed, ETA and current file are cleared, but the status text, progress value and
            // size text keep their last values, so the outcome stays visible.
            IsBusy = false;
            SpeedText = string.Empty;
            EtaText = string.Empty;
            CurrentFile = string.Empty;
            // The source is disposed and nulled, so a late Cancel click becomes a no-op through
            // the null-conditional.
            _operation.Dispose();
            _operation = null;
        }

        return ok;
    }

    private void Apply(OperationProgress progress)
    {
        // Percent is a fraction scaled to 0–100 and clamped: 0.42 gives 42, while 1.3 gives 100
        // and a negative value gives 0.
        ProgressValue = Math.Clamp(progress.Percent * 100, 0, 100);
        StatusText = progress.Status;
        SpeedText = progress.SpeedText;
        EtaText = progress.EtaText;
        SizeText = progress.SizeText;
        // A null current file is stored as an empty string, so the bound text never receives null.
        CurrentFile = progress.CurrentFile ?? string.Empty;
    }

    private void BrowseInstallPath()
    {
        var selected = _dialogs.PickFolder("Выберите папку установки", InstallPath);
        // A blank or cancelled pick leaves the path unchanged. The new path is not saved until
        // Save or an action that persists it.
        if (!string.IsNullOrWhiteSpace(selected)) InstallPath = selected;
    }

    /// <summary>
    /// Copies every bound setting into the shared state and saves it. The game config is then
    /// written only when a client is installed, and a failure there is only logged.
    /// </summary>
    private async Task SaveSettingsAsync()
    {
        var state = _settings.State;
        state.InstallPath = InstallPath.Trim();
        // The index is clamped to the three defined modes; for example, 5 is stored as Tunnel.
        state.ConnectionMode = (ConnectionMode)Math.Clamp(ConnectionModeIndex, (int)ConnectionMode.Auto, (int)ConnectionMode.Tunnel);
        state.ResolutionIndex = ResolutionIndex;
        state.WindowMode = WindowMode;
        state.Borderless = Borderless;
        state.Sound = Sound;
        state.Music = Music;
        state.AutoUpdate = AutoUpdate;
        state.MinimizeToTrayAfterLaunch = MinimizeToTray;
        await _settings.SaveAsync();

        if (_updates.IsInstalled)
        {
            try
            {
                _game.ApplyGameSettings(state);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось записать Config.ini");
            }
        }

        StatusText = "Настройки сохранены";
        // The refresh picks up a changed install path, such as a different installed state or
        // different disk figures.
        await RefreshStatusAsync();
    }

    /// <summary>
    /// Tests the direct host with a three-second timeout and reports the tunnel state in one of
    /// three wordings. The note about going through the tunnel is added only when the direct test
    /// passed while the tunnel was up.
    /// </summary>
    private async Task TestConnectionAsync()
    {
        var config = _config.Current;
        var direct = await _probe.TestAsync(config.DirectHost, config.DirectPort, TimeSpan.FromSeconds(3));
        var tunnelUp = await _tunnel.IsUpAsync();
        var tunnel = config.TunnelEnabled
            ? (tunnelUp ? "включён" : "выключен, поднимется при запуске игры")
            : "выключен";

        _dialogs.ShowInfo(
            $"Игровой сервер {config.DirectHost}:{config.DirectPort} — {(direct ? "доступен" : "недоступен")}" +
            (direct && tunnelUp ? " (через туннель)" : string.Empty) + "\n" +
            $"Туннель — {tunnel}",
            "Проверка подключения");
        // The bound server status is probed again afterwards, using the mode selected in the UI.
        await ProbeServerAsync();
    }

    /// <summary>
    /// Failures to open a site or folder are logged only; the user sees no error.
    /// </summary>
    private void OpenUrl(string target)
    {
        try
        {
            // ArgumentList передаёт цель как один аргумент: пробелы и кавычки в пути
            // не превращаются в лишние токены и не подменяют команду.
            Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { target }, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Не удалось открыть {Target}", target);
        }
    }

    /// <summary>
    /// Sets the route label from the mode the route actually used; any mode other than Tunnel is
    /// shown as direct.
    /// </summary>
    private ConnectionRoute Reported(ConnectionRoute selected)
    {
        RouteText = selected.Mode == ConnectionMode.Tunnel ? "туннель" : "прямое";
        return selected;
    }
}
