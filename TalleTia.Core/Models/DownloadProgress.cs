/*
 * Download progress snapshot with derived completion values.
 */
namespace TalleTia.Core.Models;

public record DownloadProgress(
    long BytesDownloaded,
    long? TotalBytes,
    double BytesPerSecond
)
{
    /// <summary>
    /// Null unless TotalBytes is positive, avoiding division by zero; 512 of 1024 bytes gives 0.5.
    /// </summary>
    public double? ProgressFraction =>
        TotalBytes is > 0
            ? (double)BytesDownloaded / TotalBytes.Value
            : null;

    /// <summary>
    /// Math.Round sends exact halves to the even neighbour.
    /// </summary>
    public int? ProgressPercent =>
        ProgressFraction is { } f
            ? (int)Math.Round(f * 100)
            : null;
}
