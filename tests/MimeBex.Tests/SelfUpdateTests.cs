/*
 * Checks the self-update path end to end. SelfUpdateService reads launcher.json from a TestServer,
 * and LauncherUpdater.Run unpacks a zip over a launcher folder. The check test swaps the served
 * JSON between two calls on one service. The updater test builds a launcher folder, a build folder
 * and a zip in one temporary root.
 */
using System.Diagnostics;
using System.IO.Compression;
using MimeBex.Core;
using MimeBex.Core.Abstractions;
using MimeBex.Core.Models;
using MimeBex.Network;
using MimeBex.Updater;
using Microsoft.Extensions.Logging.Abstractions;

namespace MimeBex.Tests;

public sealed class SelfUpdateTests
{
    [Fact]
    public async Task CheckOffersOnlyANewerLauncher()
    {
        using var server = new TestServer();
        var http = new HttpClient();
        var served = new LauncherConfig();
        var config = await server.ConfigAsync(served);
        ISelfUpdateService service = new SelfUpdateService(
            new HttpMetadataClient(http), config, new HttpFileDownloader(http, NullLogger<HttpFileDownloader>.Instance), NullLogger<SelfUpdateService>.Instance);
        // Adding one to Build turns, for example, 1.2.3 into 1.2.4, a version just above the
        // running one.
        var newer = new Version(AppInfo.Version.Major, AppInfo.Version.Minor, AppInfo.Version.Build + 1).ToString();

        server.Json("launcher.json", new LauncherVersion { Version = AppInfo.Version.ToString() });
        var same = await service.CheckAsync();
        // Json replaces the launcher.json bytes, so the second CheckAsync sees the newer version.
        server.Json("launcher.json", new LauncherVersion { Version = newer, Mandatory = true });
        var offered = await service.CheckAsync();

        Assert.Null(same);
        Assert.Equal((newer, true), (offered?.Version, offered?.Mandatory));
    }

    [Fact]
    public void UpdaterReplacesTheLauncherFilesFromTheZip()
    {
        var root = Directory.CreateTempSubdirectory("mimebex-updater").FullName;
        var folder = Directory.CreateDirectory(Path.Combine(root, "launcher")).FullName;
        File.WriteAllText(Path.Combine(folder, "MimeBex.UI.dll"), "old");
        // keep.txt is absent from the zip, so it checks that files outside the archive survive.
        File.WriteAllText(Path.Combine(folder, "keep.txt"), "kept");
        var build = Directory.CreateDirectory(Path.Combine(root, "build")).FullName;
        File.WriteAllText(Path.Combine(build, "MimeBex.UI.dll"), "new");
        Directory.CreateDirectory(Path.Combine(build, "runtimes"));
        // A nested file checks that subfolders in the archive are created under the target folder.
        File.WriteAllText(Path.Combine(build, "runtimes", "native.so"), "native");
        var zip = Path.Combine(root, "update.zip");
        ZipFile.CreateFromDirectory(build, zip);
        // Starts the Unix true command and waits for it to exit, so the first argument is the id
        // of a finished process.
        using var exited = Process.Start("true");
        exited.WaitForExit();

        var code = LauncherUpdater.Run([exited.Id.ToString(), zip, folder]);

        Assert.Equal(0, code);
        Assert.Equal(("new", "native", "kept"), (
            File.ReadAllText(Path.Combine(folder, "MimeBex.UI.dll")),
            File.ReadAllText(Path.Combine(folder, "runtimes", "native.so")),
            File.ReadAllText(Path.Combine(folder, "keep.txt"))));
    }
}
