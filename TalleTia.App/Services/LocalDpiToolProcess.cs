/*
 * Immutable value records pairing a label with process name, id and path, and a search needle with
 * a label.
 */
namespace TalleTia.App.Services;

public readonly record struct LocalDpiToolProcess(
    string Label,
    string ProcessName,
    int ProcessId,
    string Path);

internal readonly record struct DpiToolSignature(string Needle, string Label);
