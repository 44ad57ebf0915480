using System.Diagnostics;
using System.Runtime.InteropServices;
using MimeBex.Core.Abstractions;
using MimeBex.Core.Models;
using Microsoft.Extensions.Logging;

namespace MimeBex.Client;

/// <summary>
/// Starts the client's main.exe from the install folder, up to five at once, and keeps the game's
/// own settings in Config.ini beside it.
/// </summary>
public sealed class GameLauncher(ISettingsStore settings, ILogger<GameLauncher> logger) : IGameLauncher
{
    public const string ExecutableName = "main.exe";
    public const string ConfigFileName = "Config.ini";

    private const int SwMinimize = 6;
    private const int SwRestore = 9;

    /// <summary>
    /// Locked on itself; RunningClients and Launch can be called from different threads.
    /// </summary>
    private readonly List<Process> _clients = [];

    private string InstallPath => settings.State.InstallPath;
    private string Executable => Path.Combine(InstallPath, ExecutableName);
    private string ConfigFile => Path.Combine(InstallPath, ConfigFileName);

    public int MaxClients => 5;

    public int RunningClients
    {
        get
        {
            lock (_clients)
            {
                // Exited clients leave the list on each read, so the limit counts only live
                // processes.
                _clients.RemoveAll(p => p.HasExited);
                return _clients.Count;
            }
        }
    }

    public bool IsInstalled => !string.IsNullOrWhiteSpace(InstallPath) && File.Exists(Executable);

    /// <summary>0 when a client started; 1 when the limit is reached; 2 when main.exe is missing.</summary>
    public int Launch()
    {
        // A missing main.exe is reported before the limit.
        if (!IsInstalled) return 2;
        if (RunningClients >= MaxClients) return 1;

        // A downloaded file has no execute bit off Windows.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(Executable, File.GetUnixFileMode(Executable) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);

        // Started directly, with the install folder as working directory so the game finds its
        // files by relative path.
        var process = Process.Start(new ProcessStartInfo(Executable) { WorkingDirectory = InstallPath, UseShellExecute = false })!;
        lock (_clients) _clients.Add(process);
        logger.LogInformation("Клиент запущен, pid {Pid}", process.Id);
        return 0;
    }

    public void MinimizeAll() => ShowAll(SwMinimize);

    public void RestoreAll() => ShowAll(SwRestore);

    /// <summary>Processes without a main window handle, as every process off Windows, are skipped.</summary>
    private void ShowAll(int command)
    {
        List<Process> clients;
        // A copy is taken under the lock so window calls run outside it.
        lock (_clients) clients = [.. _clients];
        foreach (var client in clients)
        {
            // Refresh drops the cached window handle, so a window created after an earlier read is
            // still found.
            client.Refresh();
            if (!client.HasExited && client.MainWindowHandle != IntPtr.Zero) ShowWindow(client.MainWindowHandle, command);
        }
    }

    public void ApplyGameSettings(LauncherState state)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Resolution"] = state.ResolutionIndex.ToString(),
            ["WindowMode"] = Flag(state.WindowMode),
            ["Borderless"] = Flag(state.Borderless),
            ["Sound"] = Flag(state.Sound),
            ["Music"] = Flag(state.Music),
        };
        var lines = File.Exists(ConfigFile) ? File.ReadAllLines(ConfigFile).ToList() : [];
        for (var i = 0; i < lines.Count; i++)
        {
            // Split at the first '=' only. Remove rewrites just the first line with a given key;
            // later duplicates keep their text.
            var key = lines[i].Split('=', 2)[0].Trim();
            if (values.Remove(key, out var value)) lines[i] = key + "=" + value;
        }
        // Keys the file lacked go after the existing lines; lines with other keys keep their place
        // and text.
        lines.AddRange(values.Select(pair => pair.Key + "=" + pair.Value));
        File.WriteAllLines(ConfigFile, lines);
    }

    public void LoadGameSettings(LauncherState state)
    {
        if (!File.Exists(ConfigFile)) return;
        foreach (var line in File.ReadAllLines(ConfigFile))
        {
            var parts = line.Split('=', 2, StringSplitOptions.TrimEntries);
            if (parts.Length < 2) continue;
            // Unknown keys are ignored, a non-numeric resolution keeps the current value, and any
            // flag other than exactly "1" reads as off.
            switch (parts[0].ToLowerInvariant())
            {
                case "resolution" when int.TryParse(parts[1], out var index): state.ResolutionIndex = index; break;
                case "windowmode": state.WindowMode = parts[1] == "1"; break;
                case "borderless": state.Borderless = parts[1] == "1"; break;
                case "sound": state.Sound = parts[1] == "1"; break;
                case "music": state.Music = parts[1] == "1"; break;
            }
        }
    }

    private static string Flag(bool value) => value ? "1" : "0";

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr handle, int command);
}
