/*
 * Outcome of a session; Success is zero, so it is the default value.
 */
namespace TalleTia.Core.Enums;

public enum SessionStatus
{
    Success,
    Error,
    Interrupted
}
