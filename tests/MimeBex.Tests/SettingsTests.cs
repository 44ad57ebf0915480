/*
 * Round-trips settings through JsonSettingsStore: one store saves changed state, and a new store
 * loads it back. The module initializer in TestServer sets XDG_DATA_HOME to a temporary folder
 * before any test runs.
 */
using MimeBex.Core.Abstractions;
using MimeBex.Core.Models;
using MimeBex.Settings;
using Microsoft.Extensions.Logging.Abstractions;

namespace MimeBex.Tests;

public sealed class SettingsTests
{
    [Fact]
    public async Task SavedStateComesBackFromANewStore()
    {
        ISettingsStore store = new JsonSettingsStore(NullLogger<JsonSettingsStore>.Instance);
        await store.LoadAsync();
        store.State.InstallPath = "/games/mu";
        store.State.ConnectionMode = ConnectionMode.Tunnel;
        store.State.ResolutionIndex = 5;
        store.State.Music = false;
        await store.SaveAsync();

        ISettingsStore fresh = new JsonSettingsStore(NullLogger<JsonSettingsStore>.Instance);
        var loaded = await fresh.LoadAsync();

        // Sound is never set, so the expected true is the value the load yields for it.
        Assert.Equal(("/games/mu", ConnectionMode.Tunnel, 5, false, true),
            (loaded.InstallPath, loaded.ConnectionMode, loaded.ResolutionIndex, loaded.Music, loaded.Sound));
    }
}
