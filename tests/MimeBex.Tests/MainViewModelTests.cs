/*
 * Drives MainViewModel, built through App.CreateMainViewModel with the real services, on a
 * headless Avalonia UI thread. Each test starts by deleting LauncherPaths.Root. It then opens a
 * loopback listener on a free port for the game's direct port and serves a two-file client, a news
 * feed and a launcher.json naming the install folder and that port. TestDialogs records every
 * message and returns preset answers, so the tests can assert on dialogs without any UI. Work that
 * finishes after a command returns is awaited with Until.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using MimeBex.Core;
using MimeBex.Core.Models;
using MimeBex.UI;
using MimeBex.UI.Services;
using MimeBex.UI.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: AvaloniaTestApplication(typeof(MimeBex.Tests.MainViewModelTests))]

namespace MimeBex.Tests;

/// <summary>
/// The window's jobs, through MainViewModel built with the real services as App joins them, on
/// the UI thread of a headless Avalonia app.
/// </summary>
public sealed class MainViewModelTests : IDisposable
{
    /// <summary>
    /// The assembly's AvaloniaTestApplication attribute names this class, and the headless runner
    /// builds the app from this static method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private readonly TestServer _server = new();
    /// <summary>
    /// Port 0 lets the system pick a free port; LocalEndpoint reports it later.
    /// </summary>
    private readonly TcpListener _game = new(IPAddress.Loopback, 0);
    private readonly string _install = Path.Combine(Directory.CreateTempSubdirectory("mimebex-vm").FullName, "game");
    private readonly TestDialogs _dialogs = new();
    private readonly MainViewModel _vm;

    public MainViewModelTests()
    {
        if (Directory.Exists(LauncherPaths.Root)) Directory.Delete(LauncherPaths.Root, recursive: true);
        _game.Start();
        // main.exe is a shell script that copies Config.ini to started.ini, so a test can read the
        // settings the game was started with.
        _server.Client("1.0", new() { ["main.exe"] = "#!/bin/sh\ncp Config.ini started.ini\n", ["data/a.txt"] = "alpha" });
        _server.Json("news.json", new NewsFeed { Items = [new NewsItem { Title = "Открытие сервера" }] });
        ServeLauncher();
        _vm = App.CreateMainViewModel(_dialogs, NullLoggerFactory.Instance, _server.LocalConfigFile());
    }

    private void ServeLauncher(string version = "", bool mandatory = false)
    {
        var launcher = JsonSerializer.SerializeToNode(new LauncherConfig
        {
            ProductName = "MU TEST", WebsiteUrl = "http://127.0.0.1/site", DefaultInstallPath = _install,
            DirectHost = "127.0.0.1", DirectPort = ((IPEndPoint)_game.LocalEndpoint).Port,
        }, JsonDefaults.Options)!;
        // These two fields are set on the serialized node; only the mandatory-update test passes
        // values other than the defaults.
        launcher["version"] = version;
        launcher["mandatory"] = mandatory;
        _server.Files["launcher.json"] = JsonSerializer.SerializeToUtf8Bytes(launcher);
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls up to 100 times, 50 ms apart, about five seconds, then fails if the condition is
        // still false.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [AvaloniaFact]
    public async Task StartFillsTheHomePageAndTheNews()
    {
        await _vm.InitializeAsync();

        Assert.Equal(("MU TEST", "УСТАНОВИТЬ", _install), (_vm.ProductName, _vm.PrimaryButtonText, _vm.InstallPath));
        // News and the server status arrive after InitializeAsync returns. ServerOnline comes from
        // the listener opened in the constructor.
        await Until(() => _vm.News.Count == 1 && _vm.ServerOnline);
        Assert.Equal("Открытие сервера", _vm.News[0].Title);
    }

    [AvaloniaFact]
    public async Task InstallSaveSettingsPlayAndUninstall()
    {
        await _vm.InitializeAsync();
        await _vm.PrimaryCommand.ExecuteAsync();
        Assert.Equal("ИГРАТЬ", _vm.PrimaryButtonText);

        // Index 5 must reach Config.ini as Resolution=5, which the started game copies into
        // started.ini.
        _vm.ResolutionIndex = 5;
        await _vm.SaveSettingsCommand.ExecuteAsync();
        await _vm.PrimaryCommand.ExecuteAsync();
        await Until(() => File.Exists(Path.Combine(_install, "started.ini")));
        Assert.Contains("Resolution=5", File.ReadAllLines(Path.Combine(_install, "started.ini")));

        // The stand-in game ends right after it has copied its Config.ini.
        await Task.Delay(500);
        await _vm.UninstallCommand.ExecuteAsync();
        Assert.Equal(("УСТАНОВИТЬ", false), (_vm.PrimaryButtonText, _vm.IsInstalled));
        // started.ini is not a client file, so it is the only file the uninstall leaves.
        Assert.Equal(["started.ini"], Directory.GetFiles(_install).Select(Path.GetFileName));
    }

    [AvaloniaFact]
    public async Task CancelStopsAnInstallThatThenResumes()
    {
        var big = new byte[2_000_000];
        Random.Shared.NextBytes(big);
        // Two million random bytes give a download long enough, with Throttle set, for the cancel
        // to land mid-file.
        _server.Files["client/big.bin"] = big;
        _server.Client("1.0", []);
        _server.Throttle = TimeSpan.FromMilliseconds(30);
        await _vm.InitializeAsync();
        var cancelled = false;
        _vm.PropertyChanged += (_, e) =>
        {
            // The cancel fires once, on the first ProgressValue change that reaches 5; the flag
            // keeps later changes from firing it again.
            if (cancelled || e.PropertyName != nameof(MainViewModel.ProgressValue) || _vm.ProgressValue < 5) return;
            cancelled = true;
            _vm.CancelCommand.Execute(null);
        };

        await _vm.PrimaryCommand.ExecuteAsync();
        Assert.False(_vm.IsInstalled);
        // The cancelled install leaves the partial download as big.bin.part.
        Assert.True(File.Exists(Path.Combine(_install, "big.bin.part")));

        _server.Throttle = TimeSpan.Zero;
        await _vm.PrimaryCommand.ExecuteAsync();
        Assert.True(_vm.IsInstalled);
        // A range start above zero shows the second install resumed from the part file instead of
        // starting over.
        Assert.True(_server.LastRangeStart > 0);
        Assert.Equal(big, File.ReadAllBytes(Path.Combine(_install, "big.bin")));
    }

    [AvaloniaFact]
    public async Task DecliningAMandatoryLauncherUpdateClosesTheLauncher()
    {
        ServeLauncher("99.0.0", mandatory: true);
        // Answer false declines the update question; the test then expects RequestShutdown and the
        // explanatory message.
        _dialogs.Answer = false;
        var closed = false;
        _vm.RequestShutdown += () => closed = true;

        await _vm.InitializeAsync();

        Assert.True(closed);
        Assert.Contains("Без обновления лаунчер работать не будет.", _dialogs.Messages);
    }

    [AvaloniaFact]
    public async Task AClientThatNeedsANewerLauncherAsksForTheLauncherUpdate()
    {
        // A required launcher version of 99.0.0 turns the primary button into the launcher-update
        // one.
        _server.Json("client.json", new ClientVersion { Version = "1.0", RequiredLauncherVersion = "99.0.0" });
        await _vm.InitializeAsync();
        Assert.Equal("ОБНОВИТЬ ЛАУНЧЕР", _vm.PrimaryButtonText);

        await _vm.PrimaryCommand.ExecuteAsync();

        Assert.Contains("Обновление лаунчера ещё не опубликовано на сервере.", _dialogs.Messages);
    }

    [AvaloniaFact]
    public async Task TestConnectionReportsTheGameServer()
    {
        await _vm.InitializeAsync();
        await _vm.TestConnectionCommand.ExecuteAsync();
        // The connection test's result is the last message shown; only its prefix with host and
        // port is checked.
        Assert.StartsWith($"Игровой сервер 127.0.0.1:{((IPEndPoint)_game.LocalEndpoint).Port} — доступен", _dialogs.Messages.Last());
    }

    [AvaloniaFact]
    public void BrowseAndPagesChangeWhatTheWindowShows()
    {
        _dialogs.Folder = "/games/picked";
        _vm.BrowseCommand.Execute(null);
        _vm.NavigateCommand.Execute("News");
        // "nowhere" is not a LauncherPage name, so the window stays on News.
        _vm.NavigateCommand.Execute("nowhere");

        Assert.Equal(("/games/picked", true, false), (_vm.InstallPath, _vm.IsNews, _vm.IsHome));
    }

    [AvaloniaFact]
    public async Task WebsiteAndLogsOpenThroughExplorer()
    {
        // Climbs from the test output folder to stubs/bin and puts it first on PATH. The test then
        // expects explorer.log in the working directory, with one line per opened target.
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/bin"));
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // Removes a log left by an earlier run; File.Delete does nothing when the file is absent.
        File.Delete("explorer.log");
        await _vm.InitializeAsync();

        _vm.OpenWebsiteCommand.Execute(null);
        _vm.OpenLogsCommand.Execute(null);

        await Until(() => File.Exists("explorer.log") && File.ReadAllLines("explorer.log").Length == 2);
        // The comparison ignores line order and drops the first 20 characters of each line.
        Assert.Equal(new[] { "http://127.0.0.1/site", LauncherPaths.LogDirectory }.Order(), File.ReadAllLines("explorer.log").Select(l => l[20..]).Order());
    }

    public void Dispose()
    {
        _server.Dispose();
        _game.Stop();
    }

    /// <summary>
    /// Records every message, answers Confirm with Answer (true by default) and returns Folder from
    /// PickFolder.
    /// </summary>
    private sealed class TestDialogs : IDialogService
    {
        public bool Answer { get; set; } = true;
        public string? Folder { get; set; }
        public List<string> Messages { get; } = [];

        public void ShowError(string message, string title = "Ошибка") => Messages.Add(message);
        public void ShowInfo(string message, string title) => Messages.Add(message);
        public bool Confirm(string message, string title) => Answer;
        public string? PickFolder(string title, string initialPath) => Folder;
    }
}
