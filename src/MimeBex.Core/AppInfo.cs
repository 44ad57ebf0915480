namespace MimeBex.Core;

/// <summary>The launcher's own version, from the assembly version its build was given.</summary>
public static class AppInfo
{
    public static Version Version { get; } = Read();

    private static Version Read()
    {
        var v = typeof(AppInfo).Assembly.GetName().Version ?? new Version(1, 0, 0);
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0));
    }
}
