/*
 * Service states; Unknown is zero, so it is the type's default value.
 */
namespace TalleTia.Core.Enums;

public enum ServiceStatus
{
    Unknown,
    NotInstalled,
    Stopped,
    Running,
    StartPending,
    StopPending
}
