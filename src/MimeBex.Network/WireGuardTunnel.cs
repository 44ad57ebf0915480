/*
 * Brings a WireGuard tunnel up and down on Windows by running wireguard.exe, wg.exe, msiexec.exe
 * and sc.exe as child processes. EnsureUpAsync is the main path: it returns early if wg can
 * already show the tunnel; otherwise it installs WireGuard from a downloaded MSI, loads or
 * generates a private key, derives the public key and registers it with the tunnel server over
 * HTTP. It then writes a config from the returned profile, reinstalls the tunnel service, and
 * waits first for the interface and then for a handshake. Every external command goes through
 * RunAsync, and the failures the code checks for are raised as InvalidOperationException with a
 * user-facing Russian message. The tunnel name and the key and config files on disk are the state
 * shared across calls and launches.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using MimeBex.Core;
using MimeBex.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace MimeBex.Network;

/// <summary>
/// WireGuard tunnel, built on the official distribution rather than a NuGet package.
///
/// The service is managed by Windows rather than by this process, so the tunnel
/// stays up after the launcher closes.
/// </summary>
public sealed class WireGuardTunnel : ITunnelService
{
    /// <summary>
    /// Polling budget for WaitForInterfaceAsync, which probes once a second, so about twenty probes
    /// are made before it gives up.
    /// </summary>
    private static readonly TimeSpan InterfaceTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Polling budget for WaitForHandshakeAsync, which probes every two seconds, so roughly
    /// twenty-two attempts are made.
    /// </summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Used only by RegisterAsync to post the public key to the tunnel API.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Read through Current at each use, so URLs and installer checksums come from whatever
    /// configuration is loaded at call time.
    /// </summary>
    private readonly IConfigProvider _config;
    private readonly IFileDownloader _downloader;
    private readonly ILogger<WireGuardTunnel> _logger;

    /// <summary>
    /// ServiceName below is derived from this value.
    /// </summary>
    private const string TunnelName = "mu-jalneto";

    /// <summary>
    /// The service name WireGuard gives a tunnel called <see cref="TunnelName"/>.
    /// </summary>
    private const string ServiceName = "WireGuardTunnel$" + TunnelName;

    public WireGuardTunnel(
        HttpClient http,
        IConfigProvider config,
        IFileDownloader downloader,
        ILogger<WireGuardTunnel> logger)
    {
        _http = http;
        _config = config;
        _downloader = downloader;
        _logger = logger;
    }

    /// <summary>
    /// Both executables are looked up here, and the install check treats WireGuard as present only
    /// when both files exist in this folder.
    /// </summary>
    private static string InstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard");

    private static string WireGuardExe => Path.Combine(InstallDirectory, "wireguard.exe");

    private static string WgExe => Path.Combine(InstallDirectory, "wg.exe");

    public async Task<bool> IsUpAsync(CancellationToken cancellationToken)
    {
        // Without wg.exe the tunnel cannot be queried, so a missing install counts as down rather
        // than as an error.
        if (!File.Exists(WgExe))
        {
            return false;
        }

        // Only the exit code matters: wg prints the interface's public key when the tunnel exists,
        // and any non-zero code is taken as down.
        var (code, _) = await RunAsync(WgExe, ["show", TunnelName, "public-key"], null, cancellationToken)
            .ConfigureAwait(false);

        return code == 0;
    }

    public async Task EnsureUpAsync(IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
    {
        // An existing tunnel is reused as is, with no re-registration, key check or handshake
        // wait.
        if (await IsUpAsync(cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        await EnsureWireGuardInstalledAsync(progress, cancellationToken).ConfigureAwait(false);

        progress?.Report(OperationProgress.Text(0, "Настройка туннеля…"));

        // The keypair outlives the tunnel: it is read from disk when present.
        var privateKey = await LoadOrCreateKeyAsync(cancellationToken).ConfigureAwait(false);
        // The private key is piped to wg on standard input with a trailing newline. RunAsync trims
        // the reply, so the public key reaches the server without whitespace.
        var publicKey = await RunRequiredAsync(WgExe, ["pubkey"], privateKey + "\n", cancellationToken)
            .ConfigureAwait(false);

        // The server's reply supplies the address, peer key, allowed IPs, endpoint, MTU and
        // keepalive used to build the config.
        var profile = await RegisterAsync(publicKey, cancellationToken).ConfigureAwait(false);

        await InstallTunnelAsync(privateKey, profile, cancellationToken).ConfigureAwait(false);
        // The interface being up is checked inside InstallTunnelAsync; this second wait confirms
        // that the server actually answers.
        await WaitForHandshakeAsync(progress, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation(
            "Туннель поднят: {Address} через {Endpoint}, в туннель уходит {Allowed}",
            profile.Address,
            profile.Endpoint,
            profile.AllowedIps);
    }

    public async Task BringDownAsync(CancellationToken cancellationToken)
    {
        // Nothing to remove if WireGuard was never installed, so this returns quietly instead of
        // failing.
        if (!File.Exists(WireGuardExe))
        {
            return;
        }

        // The exit code is logged but never checked, so taking down a tunnel that is not installed
        // does not throw.
        var (code, output) = await RunAsync(WireGuardExe, ["/uninstalltunnelservice", TunnelName], null, cancellationToken)
            .ConfigureAwait(false);

        _logger.LogInformation("Туннель выключен (код {Code}) {Output}", code, output);
    }

    private async Task EnsureWireGuardInstalledAsync(IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
    {
        // The installer runs only when either executable is missing.
        if (File.Exists(WireGuardExe) && File.Exists(WgExe))
        {
            return;
        }

        LauncherPaths.EnsureCreated();

        var config = _config.Current;

        var setup = Path.Combine(LauncherPaths.CacheDirectory, "wireguard.msi");

        // The download is checked against the configured size and SHA-256, and Resume lets an
        // interrupted download continue from the partial file in the cache directory.
        await _downloader.DownloadAsync(
            new DownloadRequest(new Uri(config.TunnelSetupUrl), setup, config.TunnelSetupSize, config.TunnelSetupSha256, Resume: true, Label: "WireGuard"),
            progress,
            cancellationToken).ConfigureAwait(false);

        progress?.Report(OperationProgress.Text(1, "Установка WireGuard…"));

        // /qn runs the installer with no UI and /norestart stops it from rebooting the machine.
        var (code, output) = await RunAsync(
            "msiexec.exe",
            ["/i", setup, "/qn", "/norestart", "DO_NOT_LAUNCH=1"],
            null,
            cancellationToken).ConfigureAwait(false);

        // 3010 means "installed, reboot pending", which is as good as 0 for our purpose.
        if (code is not 0 and not 3010)
        {
            throw new InvalidOperationException($"Не удалось установить WireGuard (код {code}). {output}");
        }

        // A success code alone is not taken as proof, because EnsureUpAsync needs both executables
        // right after this returns.
        if (!File.Exists(WireGuardExe) || !File.Exists(WgExe))
        {
            throw new InvalidOperationException("WireGuard установился не полностью. Попробуйте ещё раз.");
        }

        _logger.LogInformation("WireGuard установлен");
    }

    /// <summary>
    /// Keys are Base64 (<c>wg genkey</c>), 32 bytes, which Base64 puts at 44 characters.
    /// Anything else on disk is regenerated.
    /// </summary>
    private async Task<string> LoadOrCreateKeyAsync(CancellationToken cancellationToken)
    {
        if (File.Exists(LauncherPaths.TunnelKeyFile))
        {
            // Trim removes the newline wg genkey prints, as well as any whitespace added by hand,
            // before the length check.
            var stored = (await File.ReadAllTextAsync(LauncherPaths.TunnelKeyFile, cancellationToken)
                .ConfigureAwait(false)).Trim();

            // Only the length is checked, not whether the text is valid Base64. A malformed
            // 44-character key passes here and fails later in wg pubkey.
            if (stored.Length == 44)
            {
                return stored;
            }

            _logger.LogWarning("Файл ключа туннеля испорчен, создаём новый");
        }

        // RunAsync trims the output, so the key is written without its newline and reads back at
        // exactly 44 characters.
        var key = await RunRequiredAsync(WgExe, ["genkey"], null, cancellationToken).ConfigureAwait(false);

        LauncherPaths.EnsureCreated();

        await File.WriteAllTextAsync(LauncherPaths.TunnelKeyFile, key, cancellationToken).ConfigureAwait(false);

        return key;
    }

    private async Task<TunnelProfile> RegisterAsync(string publicKey, CancellationToken cancellationToken)
    {
        // The endpoint path is joined to the configured base URL, so the base URL can change
        // without code changes.
        var uri = UpdateUri.Resolve(_config.Current.TunnelApiUrl, "/api/tunnel/register");

        using var content = new StringContent(
            JsonSerializer.Serialize(new { publicKey }),
            Encoding.UTF8,
            "application/json");

        using var response = await _http.PostAsync(uri, content, cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // The two codes mapped here give the user actionable text; any other failure shows the
            // numeric status, for example "ответил 500".
            var reason = response.StatusCode switch
            {
                HttpStatusCode.TooManyRequests => "Слишком много попыток подключиться к туннелю. Подождите немного.",
                HttpStatusCode.ServiceUnavailable => "Туннель сейчас недоступен. Попробуйте позже или играйте напрямую.",
                _ => $"Сервер туннеля ответил {(int)response.StatusCode}.",
            };

            throw new InvalidOperationException(reason);
        }

        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // A body of JSON null deserializes to null and is rejected here. Malformed JSON throws
        // from the serializer itself.
        return JsonSerializer.Deserialize<TunnelProfile>(json, JsonDefaults.Options)
            ?? throw new InvalidOperationException("Сервер туннеля вернул пустой ответ.");
    }

    private async Task InstallTunnelAsync(string privateKey, TunnelProfile profile, CancellationToken cancellationToken)
    {
        // Builds the standard WireGuard ini layout, with the local [Interface] first and then the
        // single server [Peer], using values taken straight from the profile.
        var config = new StringBuilder()
            .AppendLine("[Interface]")
            .AppendLine($"PrivateKey = {privateKey}")
            .AppendLine($"Address = {profile.Address}")
            .AppendLine($"MTU = {profile.Mtu}")
            .AppendLine()
            .AppendLine("[Peer]")
            .AppendLine($"PublicKey = {profile.ServerPublicKey}")
            .AppendLine($"AllowedIPs = {profile.AllowedIps}")
            .AppendLine($"Endpoint = {profile.Endpoint}")
            .AppendLine($"PersistentKeepalive = {profile.Keepalive}")
            .ToString();

        LauncherPaths.EnsureCreated();

        // The config, including the private key, is written to disk because wireguard.exe installs
        // the service from a file path, not from text.
        await File.WriteAllTextAsync(LauncherPaths.TunnelConfigFile, config, cancellationToken).ConfigureAwait(false);

        // Remove any existing service first, quietly, in case a previous launch left one behind.
        await RunAsync(WireGuardExe, ["/uninstalltunnelservice", TunnelName], null, cancellationToken)
            .ConfigureAwait(false);

        // IsUpAsync, WaitForHandshakeAsync and BringDownAsync all query TunnelName, so the
        // installed tunnel must carry that name for them to see it.
        var (code, output) = await RunAsync(
            WireGuardExe,
            ["/installtunnelservice", LauncherPaths.TunnelConfigFile],
            null,
            cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Установка службы туннеля: код {Code} {Output}", code, output);

        // The uninstall result above is ignored, but a failed install is fatal because no
        // interface would appear.
        if (code != 0)
        {
            throw new InvalidOperationException($"WireGuard не принял настройки (код {code}). {output}");
        }

        await WaitForInterfaceAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task WaitForInterfaceAsync(CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + InterfaceTimeout;

        // The deadline is tested before each probe, so the last probe can start just under 20
        // seconds and finish a little after.
        while (DateTime.UtcNow < deadline)
        {
            if (await IsUpAsync(cancellationToken).ConfigureAwait(false))
            {
                return;
            }

            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
        }

        // The service state from sc.exe is gathered only for the log, to show whether the service
        // stopped or never started.
        var (_, state) = await RunAsync("sc.exe", ["query", ServiceName], null, cancellationToken)
            .ConfigureAwait(false);

        _logger.LogError("Служба туннеля не подняла интерфейс: {State}", state);

        throw new InvalidOperationException(
            "WireGuard не смог поднять туннель. Проверьте, не блокирует ли его антивирус.");
    }

    /// <summary>
    /// An interface that has a peer is not the same as a tunnel that works: a blocked UDP port or
    /// a wrong key both leave it silent, so a handshake is awaited before reporting success.
    /// </summary>
    private async Task WaitForHandshakeAsync(IProgress<OperationProgress>? progress, CancellationToken cancellationToken)
    {
        progress?.Report(OperationProgress.Text(0, "Подключение к туннелю…"));

        var deadline = DateTime.UtcNow + HandshakeTimeout;

        while (DateTime.UtcNow < deadline)
        {
            // A non-zero exit code, for example while the interface is still settling, simply
            // counts as no handshake yet and the loop retries.
            var (code, output) = await RunAsync(WgExe, ["show", TunnelName, "latest-handshakes"], null, cancellationToken)
                .ConfigureAwait(false);

            if (code == 0 && HasHandshake(output))
            {
                return;
            }

            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }

        // The full wg show output, with endpoint, transfer counters and peer details, is logged to
        // help diagnose the silent tunnel.
        var (_, diagnostics) = await RunAsync(WgExe, ["show", TunnelName], null, cancellationToken)
            .ConfigureAwait(false);

        _logger.LogError("Рукопожатие не состоялось за {Timeout}: {State}", HandshakeTimeout, diagnostics);

        throw new InvalidOperationException(
            "Туннель поднялся, но сервер не отвечает — похоже, провайдер или роутер режет UDP. " +
            "Попробуйте ещё раз или выберите прямое подключение в настройках.");
    }

    /// <summary>
    /// <c>latest-handshakes</c> prints a timestamp per peer, <c>0</c> meaning none yet.
    /// </summary>
    private static bool HasHandshake(string output)
    {
        // Splitting on '\n' only leaves a possible '\r' at the end of each line; the Trim on the
        // last field removes it. Empty output yields no lines and therefore false.
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('\t', StringSplitOptions.RemoveEmptyEntries);

            // The last tab-separated field is the timestamp: "abc=\t1234" parses to 1234 and
            // returns true, while "abc=\t0" or a line with a single field is skipped. A handshake
            // with any one peer is enough.
            if (parts.Length >= 2 && long.TryParse(parts[^1].Trim(), out var seconds) && seconds > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Turns a non-zero exit into an exception that carries the tool's output. It is used where the
    /// output is the result itself, such as generated keys.
    /// </summary>
    private static async Task<string> RunRequiredAsync(string exe, string[] args, string? input, CancellationToken cancellationToken)
    {
        var (code, output) = await RunAsync(exe, args, input, cancellationToken).ConfigureAwait(false);

        if (code != 0)
        {
            throw new InvalidOperationException($"{Path.GetFileName(exe)} завершился с кодом {code}. {output}");
        }

        return output;
    }

    private static async Task<(int Code, string Output)> RunAsync(
        string exe,
        string[] args,
        string? input,
        CancellationToken cancellationToken)
    {
        // Output is captured instead of shown, and stdin is redirected only when there is text to
        // send.
        var psi = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = input is not null,
            UseShellExecute = false,
            CreateNoWindow = true,
        };

        // ArgumentList quotes each argument separately, so paths with spaces, such as the MSI or
        // config path, reach the tool intact.
        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException($"Не удалось запустить {Path.GetFileName(exe)}.");

        if (input is not null)
        {
            await process.StandardInput.WriteAsync(input).ConfigureAwait(false);
            // Closing stdin signals end of input; tools that read until EOF, such as wg pubkey,
            // would otherwise wait forever.
            process.StandardInput.Close();
        }

        var stdout = await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        var stderr = await process.StandardError.ReadToEndAsync(cancellationToken).ConfigureAwait(false);

        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

        // Whichever stream has text is returned. A tool that reports only on stderr, such as a
        // failing wg show, still produces a message for logs and exceptions.
        var output = string.IsNullOrWhiteSpace(stdout) ? stderr : stdout;

        return (process.ExitCode, output.Trim());
    }
}
