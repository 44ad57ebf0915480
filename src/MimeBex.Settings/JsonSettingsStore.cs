/*
 * Keeps one in-memory LauncherState and moves it to and from a JSON file under LauncherPaths.
 * LoadAsync replaces State from disk, and SaveAsync writes State to a temporary file and then
 * moves it over the state file.
 */
using System.Text.Json;
using MimeBex.Core;
using MimeBex.Core.Abstractions;
using MimeBex.Core.Models;
using Microsoft.Extensions.Logging;

namespace MimeBex.Settings;

public sealed class JsonSettingsStore(ILogger<JsonSettingsStore> logger) : ISettingsStore
{
    private readonly ILogger<JsonSettingsStore> _logger = logger;
    /// <summary>
    /// One slot, so concurrent SaveAsync calls write the shared temporary file one at a time;
    /// LoadAsync does not take it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public LauncherState State { get; private set; } = new();

    public async Task<LauncherState> LoadAsync(CancellationToken cancellationToken)
    {
        LauncherPaths.EnsureCreated();
        try
        {
            // A missing file leaves State as it was, a fresh default on the first call.
            if (File.Exists(LauncherPaths.StateFile))
            {
                string json = await File.ReadAllTextAsync(LauncherPaths.StateFile, cancellationToken).ConfigureAwait(false);
                // A JSON literal null deserializes to null, hence the fallback.
                State = JsonSerializer.Deserialize<LauncherState>(json, JsonDefaults.Options) ?? new LauncherState();
            }
        }
        catch (Exception ex)
        {
            // Any read or parse failure, cancellation included, falls back to defaults instead of
            // propagating.
            _logger.LogWarning(ex, "Не удалось прочитать {File}, используются значения по умолчанию", LauncherPaths.StateFile);
            State = new LauncherState();
        }
        return State;
    }

    public async Task SaveAsync(CancellationToken cancellationToken)
    {
        LauncherPaths.EnsureCreated();
        // The wait sits outside try, so a cancelled wait never releases a slot it never took.
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            string json = JsonSerializer.Serialize(State, JsonDefaults.Options);

            // Пишем во временный файл, чтобы при аварийном сбросе не повредить файл состояния.
            string temp = LauncherPaths.StateFile + ".tmp";
            await File.WriteAllTextAsync(temp, json, cancellationToken).ConfigureAwait(false);
            File.Move(temp, LauncherPaths.StateFile, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось сохранить настройки");
            // Unlike loading, save failures reach the caller.
            throw;
        }
        finally
        {
            _lock.Release();
        }
    }
}
