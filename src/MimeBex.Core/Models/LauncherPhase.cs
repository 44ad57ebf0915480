/*
 * Lists the launcher's possible states, each pinned to an explicit integer value.
 */
namespace MimeBex.Core.Models;

public enum LauncherPhase
{
    Initializing = 0,
    NotInstalled = 1,
    UpdateAvailable = 2,
    Downloading = 3,
    Extracting = 4,
    Checking = 5,
    Ready = 6,
    Playing = 7,
    Failed = 8
}
