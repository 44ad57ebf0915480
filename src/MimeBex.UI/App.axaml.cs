/*
 * Builds the launcher window at framework start-up and connects the launcher's services to it.
 * OnFrameworkInitializationCompleted creates the launcher folders, a file logger factory, the
 * window and its view model. It routes the view model's shutdown and hide-to-tray requests to the
 * desktop lifetime and the window. CreateMainViewModel shares one HttpClient, one metadata client,
 * one config provider, one downloader and one settings store among the update services, the game
 * launcher, the probe and the tunnel. The tests call it directly.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using MimeBex.Client;
using MimeBex.Core;
using MimeBex.Network;
using MimeBex.Settings;
using MimeBex.UI.Services;
using MimeBex.UI.ViewModels;
using Microsoft.Extensions.Logging;

namespace MimeBex.UI;

public sealed class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a window here; under any other lifetime this method
        // creates nothing.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The folders must exist before the file logger is pointed into LogDirectory.
            LauncherPaths.EnsureCreated();
            var loggers = LoggerFactory.Create(builder =>
                builder.AddFile(Path.Combine(LauncherPaths.LogDirectory, "launcher-{Date}.log")));
            var window = new MainWindow();
            var viewModel = CreateMainViewModel(
                new AvaloniaDialogService(window), loggers, Path.Combine(AppContext.BaseDirectory, "launcher.config.json"));
            viewModel.RequestShutdown += () => desktop.Shutdown();
            viewModel.RequestHideToTray += () => window.WindowState = WindowState.Minimized;
            window.DataContext = viewModel;
            // The start-up work begins only after the window has opened, so any dialog it raises
            // has an open owner.
            window.Opened += async (_, _) => await viewModel.InitializeAsync();
            // Disposing the factory on exit closes the log file it writes.
            desktop.Exit += (_, _) => loggers.Dispose();
            desktop.MainWindow = window;
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Creates every service the window works through. Call it on the UI thread: the view model's
    /// progress reports come back to the thread it was built on.
    /// </summary>
    public static MainViewModel CreateMainViewModel(IDialogService dialogs, ILoggerFactory loggers, string localConfigFile)
    {
        // A single HttpClient serves metadata, downloads and the tunnel.
        var http = new HttpClient();
        var metadata = new HttpMetadataClient(http);
        var config = new ServerConfigProvider(metadata, localConfigFile);
        var downloader = new HttpFileDownloader(http, loggers.CreateLogger<HttpFileDownloader>());
        // The same settings instance goes to ClientUpdateService and GameLauncher, so a change
        // made through one is seen by the other.
        var settings = new JsonSettingsStore(loggers.CreateLogger<JsonSettingsStore>());
        return new MainViewModel(
            config,
            settings,
            new ClientUpdateService(metadata, config, downloader, settings, loggers.CreateLogger<ClientUpdateService>()),
            new SelfUpdateService(metadata, config, downloader, loggers.CreateLogger<SelfUpdateService>()),
            new GameLauncher(settings, loggers.CreateLogger<GameLauncher>()),
            new TcpConnectionProbe(config),
            new WireGuardTunnel(http, config, downloader, loggers.CreateLogger<WireGuardTunnel>()),
            metadata,
            dialogs,
            loggers.CreateLogger<MainViewModel>());
    }
}
