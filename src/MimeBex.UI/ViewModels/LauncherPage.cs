namespace MimeBex.UI.ViewModels;

/// <summary>The window's pages; NavigateCommand takes their names.</summary>
public enum LauncherPage
{
    Home,
    News,
    Settings,
    Repair,
    About
}
