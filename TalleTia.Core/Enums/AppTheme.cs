namespace TalleTia.Core.Enums;

/// <summary>UI theme identifier.</summary>
public enum AppTheme
{
    /// <summary>
    /// SleepyPrincess is zero, so it is the default for an unassigned AppTheme.
    /// </summary>
    SleepyPrincess,
    DemonesEngineer
}

/// <summary>Theme mode (light, dark, or follow system).</summary>
public enum AppThemeMode
{
    Light,
    Dark,
    System
}
