namespace TalleTia.Core.Enums;

/// <summary>Steps in the update installation wizard.</summary>
public enum InstallerStep
{
    /// <summary>
    /// Detection is zero, so a default InstallerStep starts at detection.
    /// </summary>
    Detection,
    VersionSelect,
    Changelog,
    Downloading,
    Installing,
    ServiceSetup
}
