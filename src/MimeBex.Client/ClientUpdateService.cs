using System.Runtime.InteropServices;
using System.Security.Cryptography;
using MimeBex.Core;
using MimeBex.Core.Abstractions;
using MimeBex.Core.Models;
using Microsoft.Extensions.Logging;

namespace MimeBex.Client;

/// <summary>
/// Installs, repairs, verifies and uninstalls the client in the install folder of the settings,
/// following the server's manifest.json. A local version file, written after a complete install
/// or repair, marks the client as installed.
/// </summary>
public sealed class ClientUpdateService(
    IMetadataClient metadata,
    IConfigProvider config,
    IFileDownloader downloader,
    ISettingsStore settings,
    ILogger<ClientUpdateService> logger) : IUpdateService
{
    /// <summary>
    /// Its presence in the install folder is all IsInstalled checks; file contents are checked only
    /// by repair and the pre-launch check.
    /// </summary>
    public const string VersionFileName = "client.version";

    private string InstallPath => settings.State.InstallPath;
    private string VersionFile => Path.Combine(InstallPath, VersionFileName);
    private string ConfigIni => Path.Combine(InstallPath, GameLauncher.ConfigFileName);
    private string BaseUrl => config.Current.UpdateBaseUrl;

    public bool IsInstalled => !string.IsNullOrWhiteSpace(InstallPath) && File.Exists(VersionFile);

    public async Task<UpdateStatus> CheckAsync(CancellationToken cancellationToken)
    {
        var remote = await metadata.GetClientVersionAsync(BaseUrl, cancellationToken).ConfigureAwait(false);
        var installed = IsInstalled;
        // Trimmed so a trailing newline in the file is not read as a different version. The
        // comparison below is exact text, so "1.0" and "1.00" count as different.
        var local = installed ? (await File.ReadAllTextAsync(VersionFile, cancellationToken).ConfigureAwait(false)).Trim() : null;
        // A missing or unparsable required version never marks this launcher as too old.
        var tooOld = Version.TryParse(remote.RequiredLauncherVersion, out var required) && AppInfo.Version < required;
        // An update is reported only when a client is installed and its version text differs from
        // the server's; a fresh machine never shows one.
        return new UpdateStatus(installed, local, remote.Version, installed && local != remote.Version, tooOld, remote.RequiredLauncherVersion);
    }

    public async Task InstallAsync(IProgress<OperationProgress> progress, CancellationToken cancellationToken)
    {
        var manifest = await metadata.GetManifestAsync(BaseUrl, cancellationToken).ConfigureAwait(false);
        Directory.CreateDirectory(InstallPath);
        // Progress counts kept files too, so the bar jumps past a file that already matches.
        var total = manifest.Files.Sum(f => f.Size);
        long done = 0;
        foreach (var file in manifest.Files)
        {
            // Files finished by an earlier, interrupted install are kept.
            if (!await MatchesAsync(file, hash: true, cancellationToken).ConfigureAwait(false))
                await DownloadAsync(file, new SetProgress(progress, "Установка", done, file.Size, total), cancellationToken).ConfigureAwait(false);
            done += file.Size;
        }
        // Written last, so an install that throws part-way leaves no version file and IsInstalled
        // stays false until a later run completes.
        await File.WriteAllTextAsync(VersionFile, manifest.Version, cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Клиент {Version} установлен в {Path}", manifest.Version, InstallPath);
    }

    public async Task<RepairReport> RepairAsync(IProgress<OperationProgress> progress, CancellationToken cancellationToken)
    {
        var manifest = await metadata.GetManifestAsync(BaseUrl, cancellationToken).ConfigureAwait(false);
        Directory.CreateDirectory(InstallPath);
        var total = manifest.Files.Sum(f => f.Size);
        int repaired = 0, missing = 0, failed = 0;
        long done = 0, downloaded = 0;
        foreach (var file in manifest.Files)
        {
            progress.Report(new OperationProgress(total > 0 ? (double)done / total : 0, "Проверка файлов…", CurrentFile: file.Path));
            // Read before the download so a wrong file counts as repaired and an absent one as
            // missing.
            var exists = File.Exists(FullPath(file));
            if (!await MatchesAsync(file, hash: true, cancellationToken).ConfigureAwait(false))
            {
                if (exists) repaired++; else missing++;
                try
                {
                    await DownloadAsync(file, new SetProgress(progress, "Восстановление", done, file.Size, total), cancellationToken).ConfigureAwait(false);
                    downloaded += file.Size;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    failed++;
                    logger.LogError(ex, "Не удалось восстановить {File}", file.Path);
                }
            }
            done += file.Size;
        }

        // Full paths compared ignoring case; the version file and Config.ini are listed so they
        // never count as unknown.
        var known = manifest.Files.Select(FullPath).Append(Path.GetFullPath(VersionFile)).Append(Path.GetFullPath(ConfigIni))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unknown = Directory.EnumerateFiles(InstallPath, "*", SearchOption.AllDirectories)
            .Count(f => !known.Contains(Path.GetFullPath(f)));

        // With any failure left, the version file is not rewritten and keeps its old text or stays
        // absent.
        if (failed == 0)
            await File.WriteAllTextAsync(VersionFile, manifest.Version, cancellationToken).ConfigureAwait(false);
        var report = new RepairReport(manifest.Files.Count, repaired, missing, unknown, failed, downloaded);
        logger.LogInformation("Восстановление: {Report}", report);
        return report;
    }

    public async Task<long> UninstallAsync(IProgress<OperationProgress> progress, CancellationToken cancellationToken)
    {
        var manifest = await metadata.GetManifestAsync(BaseUrl, cancellationToken).ConfigureAwait(false);
        // Only manifest files, the version file and Config.ini are deleted; anything else the
        // player put there stays.
        var targets = manifest.Files.Select(FullPath).Append(VersionFile).Append(ConfigIni).ToList();
        long pending = 0;
        for (var i = 0; i < targets.Count; i++)
        {
            // Files already deleted before a cancellation stay deleted.
            cancellationToken.ThrowIfCancellationRequested();
            // targets always holds at least two entries, so the division never sees zero.
            progress.Report(OperationProgress.Text((double)i / targets.Count, "Удаление файлов…"));
            if (!File.Exists(targets[i])) continue;
            try
            {
                File.Delete(targets[i]);
            }
            catch (Exception ex) when (OperatingSystem.IsWindows() && ex is IOException or UnauthorizedAccessException)
            {
                // A file held open by another program goes at the next reboot.
                if (!MoveFileEx(targets[i], null, MoveFileDelayUntilReboot)) throw;
                // Returned so the caller can say how many files wait for a reboot.
                pending++;
            }
        }

        // Folders left empty go too, deepest first; the player's own files keep theirs.
        if (Directory.Exists(InstallPath))
        {
            // A longer path sorts first, so a child folder is removed before its parent is
            // checked; the install folder comes last. A folder holding a file pending reboot is
            // not empty and stays.
            foreach (var dir in Directory.EnumerateDirectories(InstallPath, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length).Append(InstallPath))
                if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
        }
        progress.Report(OperationProgress.Text(1, "Клиент удалён"));
        logger.LogInformation("Клиент удалён из {Path}, отложено до перезагрузки: {Pending}", InstallPath, pending);
        return pending;
    }

    public async Task<PreLaunchCheck> VerifyBeforeLaunchAsync(CancellationToken cancellationToken)
    {
        var manifest = await metadata.GetManifestAsync(BaseUrl, cancellationToken).ConfigureAwait(false);
        var modified = new List<ManifestFile>();
        foreach (var file in manifest.Files)
        {
            // Only critical files are hashed; the rest pass on existence and size alone.
            if (!await MatchesAsync(file, file.Critical, cancellationToken).ConfigureAwait(false))
                modified.Add(file);
        }
        // The last value is true when any differing file is critical.
        return new PreLaunchCheck(modified.Count == 0, manifest.Files.Count, modified.Select(f => f.Path).ToList(), modified.Any(f => f.Critical));
    }

    /// <summary>
    /// Normalised so it matches the enumerated paths that RepairAsync compares against.
    /// </summary>
    private string FullPath(ManifestFile file) => Path.GetFullPath(Path.Combine(InstallPath, file.Path));

    /// <summary>Whether the file is there with the manifest's size and, when asked, its SHA-256.</summary>
    private async Task<bool> MatchesAsync(ManifestFile file, bool hash, CancellationToken cancellationToken)
    {
        var info = new FileInfo(FullPath(file));
        // Size is checked first, so a file of the wrong size is never hashed.
        if (!info.Exists || info.Length != file.Size) return false;
        if (!hash) return true;
        await using var stream = info.OpenRead();
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
        // Case is ignored because Convert.ToHexString yields uppercase and the manifest's hex may
        // be lowercase.
        return actual.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private Task DownloadAsync(ManifestFile file, IProgress<OperationProgress> progress, CancellationToken cancellationToken) =>
        downloader.DownloadAsync(
            new DownloadRequest(UpdateUri.Resolve(BaseUrl, "client/" + file.Path), FullPath(file), file.Size, file.Sha256, Resume: true, Label: file.Path),
            progress,
            cancellationToken);

    /// <summary>
    /// With a null new name, MoveFileEx and this flag delete the file at the next reboot.
    /// </summary>
    private const int MoveFileDelayUntilReboot = 0x4;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existingFileName, string? newFileName, int flags);

    /// <summary>Turns one file's download progress into progress over the whole set of files.</summary>
    private sealed class SetProgress(IProgress<OperationProgress> target, string title, long before, long size, long total)
        : IProgress<OperationProgress>
    {
        public void Report(OperationProgress value)
        {
            // Percent is a 0..1 fraction of this file. Example: before 100, size 50, Percent 0.4
            // give done 120; with total 200 the set is at 0.6. An empty set reports 1.
            var done = before + (long)(value.Percent * size);
            target.Report(value with
            {
                Percent = total > 0 ? (double)done / total : 1,
                Status = title + "…",
                SizeText = OperationProgress.FormatSize(done) + " из " + OperationProgress.FormatSize(total)
            });
        }
    }
}
