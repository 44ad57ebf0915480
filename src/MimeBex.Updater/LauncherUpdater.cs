using System.Diagnostics;
using System.IO.Compression;
using MimeBex.Core;

namespace MimeBex.Updater;

/// <summary>
/// Replaces the launcher's files after a self-update: waits for the launcher to exit, backs its
/// folder up, extracts the new build over it, puts the backup back when that fails, and starts
/// the launcher again. Arguments: the launcher's process id, the zip and the launcher's folder.
/// </summary>
public static class LauncherUpdater
{
    private static readonly TimeSpan ExitTimeout = TimeSpan.FromMinutes(1);

    public static int Run(string[] args)
    {
        if (args.Length < 3 || !int.TryParse(args[0], out var pid))
        {
            Console.Error.WriteLine("usage: MimeBex.Updater PID ZIP FOLDER");
            return 2;
        }
        var (zip, folder) = (args[1], Path.GetFullPath(args[2]));
        LauncherPaths.EnsureCreated();
        var code = 0;
        try
        {
            WaitForExit(pid);
            var backup = Path.Combine(LauncherPaths.UpdateDirectory, "backup");
            if (Directory.Exists(backup)) Directory.Delete(backup, recursive: true);
            Copy(folder, backup);
            Log($"Резервная копия {folder} сделана в {backup}");
            try
            {
                Extract(zip, folder);
                Log($"Файлы лаунчера заменены из {zip}");
            }
            catch (Exception ex)
            {
                Log($"Не удалось распаковать {zip}: {ex.Message}; возвращаем резервную копию");
                Copy(backup, folder);
                code = 1;
            }
        }
        catch (Exception ex)
        {
            Log($"Обновление не выполнено: {ex}");
            code = 1;
        }

        Restart(folder);
        return code;
    }

    private static void WaitForExit(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            if (!process.WaitForExit(ExitTimeout))
                throw new TimeoutException($"Лаунчер (pid {pid}) не завершился.");
        }
        catch (ArgumentException)
        {
            // The process has already exited.
        }
    }

    /// <summary>
    /// Extracts every entry over the folder. A file that is there is first moved aside to
    /// <c>.old</c>: a running file, such as this program's own, may be renamed but not rewritten.
    /// </summary>
    private static void Extract(string zip, string folder)
    {
        using var archive = ZipFile.OpenRead(zip);
        foreach (var entry in archive.Entries)
        {
            var target = Path.Combine(folder, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (entry.FullName.EndsWith('/')) continue;
            if (File.Exists(target)) File.Move(target, target + ".old", overwrite: true);
            entry.ExtractToFile(target);
        }
    }

    private static void Copy(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    private static void Restart(string folder)
    {
        var launcher = Path.Combine(folder, OperatingSystem.IsWindows() ? "MimeBex.UI.exe" : "MimeBex.UI");
        if (!File.Exists(launcher))
        {
            Log($"Лаунчер {launcher} не найден, перезапуск пропущен");
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(launcher) { UseShellExecute = false })?.Dispose();
            Log("Лаунчер запущен снова");
        }
        catch (Exception ex)
        {
            Log($"Не удалось запустить лаунчер: {ex.Message}");
        }
    }

    private static void Log(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}";
        File.AppendAllText(Path.Combine(LauncherPaths.LogDirectory, "updater.log"), line);
        Console.Write(line);
    }
}
