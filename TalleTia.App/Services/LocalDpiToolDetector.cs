/*
 * Scans running processes for known local DPI tools by matching substrings in each process name
 * and executable path. It returns one entry per process ID, sorted by label and then by name.
 * FormatLabels turns such a result into a short comma-separated list of labels.
 */
using System.Diagnostics;

namespace TalleTia.App.Services;

public static class LocalDpiToolDetector
{
    /// <summary>
    /// Needles are checked in array order and the first match wins, so a process whose name matches
    /// a later needle but whose path contains an earlier one gets the earlier label.
    /// </summary>
    private static readonly DpiToolSignature[] Signatures =
    [
        new("byedpi", "ByeDPI"),
        new("ciadpi", "ByeDPI / ciadpi"),
        new("zapret", "Zapret"),
        new("winws", "Zapret / winws"),
        new("nfqws", "Zapret / nfqws"),
        new("tpws", "Zapret / tpws"),
        new("goodbyedpi", "GoodbyeDPI"),
        new("goodbye_dpi", "GoodbyeDPI")
    ];

    public static IReadOnlyList<LocalDpiToolProcess> Detect()
    {
        try
        {
            var result = new List<LocalDpiToolProcess>();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    var processName = process.ProcessName ?? "";
                    var path = TryGetProcessPath(process);
                    var signature = FindSignature(processName, path);
                    if (signature is null)
                    {
                        continue;
                    }

                    result.Add(new LocalDpiToolProcess(signature.Value.Label, processName, process.Id, path));
                }
                catch
                {
                    // A process may exit while enumerating. This is a normal local race.
                }
                finally
                {
                    process.Dispose();
                }
            }

            return result
                .GroupBy(item => item.ProcessId)
                .Select(group => group.First())
                .OrderBy(item => item.Label, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.ProcessName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch
        {
            // A failure while enumerating processes yields an empty list instead of an exception.
            return [];
        }
    }

    public static string FormatLabels(IReadOnlyList<LocalDpiToolProcess> tools)
    {
        // Duplicate labels collapse and only the first four distinct ones are kept; an empty list
        // gives an empty string.
        return string.Join(", ", tools.Select(item => item.Label).Distinct().Take(4));
    }

    private static DpiToolSignature? FindSignature(string processName, string? path)
    {
        // Without a path only the name is searched, for example when TryGetProcessPath returned
        // null.
        var haystack = string.IsNullOrWhiteSpace(path) ? processName : $"{processName} {path}";
        foreach (var signature in Signatures)
        {
            if (haystack.Contains(signature.Needle, StringComparison.OrdinalIgnoreCase))
            {
                return signature;
            }
        }

        return null;
    }

    private static string? TryGetProcessPath(Process process)
    {
        try
        {
            // Reading MainModule can throw for processes this one may not inspect; null then
            // limits matching to the process name.
            return process.MainModule?.FileName;
        }
        catch
        {
            return null;
        }
    }
}
