using System.Diagnostics;
using MimeBex.Core;
using MimeBex.Core.Abstractions;
using MimeBex.Core.Models;
using Microsoft.Extensions.Logging;

namespace MimeBex.Network;

/// <summary>
/// Offers the launcher build that launcher.json names when it is newer than this one, downloads
/// it into the update folder and hands it to MimeBex.Updater, which replaces the files once this
/// process has exited.
/// </summary>
public sealed class SelfUpdateService(
    IMetadataClient metadata,
    IConfigProvider config,
    IFileDownloader downloader,
    ILogger<SelfUpdateService> logger) : ISelfUpdateService
{
    public async Task<LauncherVersion?> CheckAsync(CancellationToken cancellationToken)
    {
        var latest = await metadata.GetLauncherVersionAsync(config.Current.UpdateBaseUrl, cancellationToken).ConfigureAwait(false);
        // An unparsable version, or one not newer than this build, offers nothing.
        return Version.TryParse(latest.Version, out var version) && version > AppInfo.Version ? latest : null;
    }

    public async Task ApplyAsync(LauncherVersion version, IProgress<OperationProgress> progress, CancellationToken cancellationToken)
    {
        LauncherPaths.EnsureCreated();
        // Named per version, so a kept .part only resumes a download of the same version.
        var zip = Path.Combine(LauncherPaths.UpdateDirectory, $"MimeBex-{version.Version}.zip");
        await downloader.DownloadAsync(
            new DownloadRequest(new Uri(version.Url), zip, version.Size, version.Sha256, Resume: true, Label: "Лаунчер " + version.Version),
            progress,
            cancellationToken).ConfigureAwait(false);

        var folder = AppContext.BaseDirectory;
        var updater = Path.Combine(folder, OperatingSystem.IsWindows() ? "MimeBex.Updater.exe" : "MimeBex.Updater");
        var start = new ProcessStartInfo(updater) { UseShellExecute = false };
        // The updater reads its arguments in this order: process id, zip path, install folder.
        start.ArgumentList.Add(Environment.ProcessId.ToString());
        start.ArgumentList.Add(zip);
        start.ArgumentList.Add(folder);
        // This only starts the updater and does not exit this process; disposing releases the
        // handle only.
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("Не удалось запустить MimeBex.Updater.");
        logger.LogInformation("Обновление {Version} передано MimeBex.Updater (pid {Pid})", version.Version, process.Id);
    }
}
