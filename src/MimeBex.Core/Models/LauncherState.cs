namespace MimeBex.Core.Models;

/// <summary>The player's settings, kept in state.json; the defaults are those the window starts with.</summary>
public sealed class LauncherState
{
    public string InstallPath { get; set; } = string.Empty;
    public ConnectionMode ConnectionMode { get; set; } = ConnectionMode.Auto;
    public int ResolutionIndex { get; set; } = 3;
    public bool WindowMode { get; set; } = true;
    public bool Borderless { get; set; }
    public bool Sound { get; set; } = true;
    public bool Music { get; set; } = true;
    public bool AutoUpdate { get; set; } = true;
    public bool MinimizeToTrayAfterLaunch { get; set; } = true;
}
