namespace TalleTia.Core.Managed;

/// <summary>
/// The app's data folder: ApplicationData/TalleTia (the folder SettingsService uses).
/// </summary>
public static class AppRuntimePaths
{
    public static string GetDataDirectory()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "TalleTia");
}
