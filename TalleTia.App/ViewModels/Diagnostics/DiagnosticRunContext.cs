/*
 * Holds the state of one diagnostic run. This is a folder under the temp directory named from the
 * start time, the paths of the log and server-diagnostics files inside it, and values that the run
 * fills in and the report builder reads. The constructor creates the folder and writes a
 * three-line header to the log. Because of that, the log file exists as soon as a context exists.
 * Log appends are serialized by a lock on this instance.
 */
using TalleTia.Core.Enums;

namespace TalleTia.App.ViewModels.Diagnostics;

internal sealed class DiagnosticRunContext
{
    private readonly object _logLock = new();

    public DiagnosticRunContext(VpnStatus initialVpnStatus)
    {
        // Local time, used both in the header and in the folder name, which has one-second
        // resolution.
        StartedAt = DateTime.Now;
        InitialVpnStatus = initialVpnStatus;
        DirectoryPath = Path.Combine(
            Path.GetTempPath(),
            "TalleTia",
            "diagnostics",
            StartedAt.ToString("yyyyMMdd-HHmmss"));
        TrustTunnelLogPath = Path.Combine(DirectoryPath, "trusttunnel.log");
        ServerDiagnosticsPath = Path.Combine(DirectoryPath, "server-diagnostics.json");

        // Also creates the missing parent folders. It has to run before the first append, because
        // the FileStream cannot create a file in a missing directory.
        Directory.CreateDirectory(DirectoryPath);

        AppendTrustTunnelLine("=== TalleTia diagnostic TrustTunnel log ===");
        AppendTrustTunnelLine($"Старт диагностики: {StartedAt:yyyy-MM-dd HH:mm:ss}");
        AppendTrustTunnelLine($"Исходное состояние VPN: {initialVpnStatus}");
    }

    public DateTime StartedAt { get; }
    public VpnStatus InitialVpnStatus { get; }
    public string DirectoryPath { get; }
    public string TrustTunnelLogPath { get; }
    public string ServerDiagnosticsPath { get; }

    /// <summary>
    /// True only when the VPN was Connected or Paused at the start of the run.
    /// </summary>
    public bool DirectChecksMayUseExistingTunnel =>
        InitialVpnStatus is VpnStatus.Connected or VpnStatus.Paused;

    public bool ConnectionAttemptedByDiagnostics { get; set; }
    public bool ConnectionOwnedByDiagnostics { get; set; }
    public bool UsedExistingConnection { get; set; }
    public string? DirectPublicIp { get; set; }
    public string? TunnelPublicIp { get; set; }
    public string? ServerDiagnosticsApiUrl { get; set; }
    public DateTime? ServerDiagnosticsCollectedAt { get; set; }
    public TimeSpan? ServerDiagnosticsClockOffset { get; set; }
    public bool ServerApiValidated { get; set; }
    public bool ServerApiValidationSucceeded { get; set; }
    public Guid? UploadedReportId { get; set; }
    public DateTime? UploadedReportAt { get; set; }

    /// <summary>
    /// Each call prefixes a millisecond-precision local timestamp, then opens, appends and closes
    /// the file. Nothing stays open between writes, and ReadWrite sharing lets the report builder
    /// read the log while it is still being appended to.
    /// </summary>
    public void AppendTrustTunnelLine(string line)
    {
        var timestamped = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}";
        lock (_logLock)
        {
            using var stream = new FileStream(
                TrustTunnelLogPath,
                FileMode.Append,
                FileAccess.Write,
                FileShare.ReadWrite);
            using var writer = new StreamWriter(stream, System.Text.Encoding.UTF8);
            writer.WriteLine(timestamped);
        }
    }
}
