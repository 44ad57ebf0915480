/*
 * Tests ClientUpdateService and GameLauncher against a local TestServer publishing a three-file
 * client. Each test instance gets its own temporary install folder, recorded in the settings store
 * before any service is created. InstalledAsync installs the client through the real metadata
 * client and downloader. The tests tamper with the installed files afterwards. They check repair
 * and uninstall counts, the pre-launch integrity check, and how Config.ini lines are merged.
 */
using MimeBex.Client;
using MimeBex.Core;
using MimeBex.Core.Abstractions;
using MimeBex.Core.Models;
using MimeBex.Network;
using MimeBex.Settings;
using Microsoft.Extensions.Logging.Abstractions;

namespace MimeBex.Tests;

public sealed class ClientTests : IDisposable
{
    private readonly TestServer _server = new();
    /// <summary>
    /// The "game" subfolder does not exist yet; the install creates it, and the Config.ini test
    /// creates it itself.
    /// </summary>
    private readonly string _install = Path.Combine(Directory.CreateTempSubdirectory("mimebex-client").FullName, "game");
    private readonly JsonSettingsStore _settings = new(NullLogger<JsonSettingsStore>.Instance);
    /// <summary>
    /// A Progress with no handler, so every report is discarded.
    /// </summary>
    private readonly IProgress<OperationProgress> _progress = new Progress<OperationProgress>();

    public ClientTests()
    {
        _settings.State.InstallPath = _install;
        // main.exe is the file whose change the pre-launch test expects to be critical.
        _server.Client("1.0", new() { ["main.exe"] = "#!/bin/sh\n", ["data/a.txt"] = "alpha", ["data/b.txt"] = "beta" });
    }

    private async Task<IUpdateService> InstalledAsync()
    {
        var http = new HttpClient();
        IUpdateService updates = new ClientUpdateService(
            new HttpMetadataClient(http), await _server.ConfigAsync(new LauncherConfig()),
            new HttpFileDownloader(http, NullLogger<HttpFileDownloader>.Instance), _settings, NullLogger<ClientUpdateService>.Instance);
        await updates.InstallAsync(_progress);
        return updates;
    }

    private string At(string path) => Path.Combine(_install, path);

    [Fact]
    public async Task RepairRestoresTheClientAndUninstallLeavesOnlyForeignFiles()
    {
        var updates = await InstalledAsync();
        File.WriteAllText(At("data/a.txt"), "alpha!");
        File.Delete(At("data/b.txt"));
        File.WriteAllText(At("screenshot.png"), "mine");

        var report = await updates.RepairAsync(_progress);

        // Three manifest files are checked. The changed a.txt counts as repaired, the deleted
        // b.txt as missing, and screenshot.png, which is not in the manifest, as unknown. Nothing
        // fails.
        Assert.Equal((3, 1, 1, 1, 0), (report.Checked, report.Repaired, report.Missing, report.Unknown, report.Failed));
        Assert.Equal(("alpha", "beta"), (File.ReadAllText(At("data/a.txt")), File.ReadAllText(At("data/b.txt"))));
        Assert.True(updates.IsInstalled);

        await updates.UninstallAsync(_progress);

        // The recursive listing also returns folders, so the emptied data folder must be gone too.
        Assert.Equal([At("screenshot.png")], Directory.GetFileSystemEntries(_install, "*", SearchOption.AllDirectories));
        Assert.False(updates.IsInstalled);
    }

    [Fact]
    public async Task OnlyAChangedCriticalFileMakesThePreLaunchCheckCritical()
    {
        var updates = await InstalledAsync();
        File.WriteAllText(At("data/a.txt"), "alpha, changed");
        var other = await updates.VerifyBeforeLaunchAsync();

        File.WriteAllText(At("main.exe"), "#!/bin/X\n");
        var critical = await updates.VerifyBeforeLaunchAsync();

        // A changed data file alone fails the check without making it critical, and it is reported
        // with a forward-slash path.
        Assert.Equal((false, false), (other.Ok, other.Critical));
        Assert.Equal(["data/a.txt"], other.Modified);
        // a.txt is still changed here; the critical flag comes from main.exe.
        Assert.True(critical.Critical);
    }

    [Fact]
    public void ConfigIniKeepsALineTheLauncherDoesNotKnow()
    {
        Directory.CreateDirectory(_install);
        File.WriteAllLines(At("Config.ini"), ["Language=ru", "Resolution=1", "Music=1"]);
        var game = new GameLauncher(_settings, NullLogger<GameLauncher>.Instance);
        var state = new LauncherState();

        game.LoadGameSettings(state);
        state.Music = false;
        game.ApplyGameSettings(state);

        Assert.Equal(1, state.ResolutionIndex);
        // Resolution=1 became ResolutionIndex 1. On save, Music is rewritten in place, Language=ru
        // keeps its position, and the keys the file lacked are appended with the values state
        // holds.
        Assert.Equal(["Language=ru", "Resolution=1", "Music=0", "WindowMode=1", "Borderless=0", "Sound=1"], File.ReadAllLines(At("Config.ini")));
    }

    public void Dispose() => _server.Dispose();
}
